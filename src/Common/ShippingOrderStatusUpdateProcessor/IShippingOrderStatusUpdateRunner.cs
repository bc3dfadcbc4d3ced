/*
 * Run has the same shape as the executor's Execute: it takes no arguments and returns a list of
 * update results.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public interface IShippingOrderStatusUpdateRunner
    {
        List<ShippingOrderUpdateResult> Run();
    }
}
