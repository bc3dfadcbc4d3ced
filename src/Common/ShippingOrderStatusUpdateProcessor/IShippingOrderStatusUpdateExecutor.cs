/*
 * Execute takes no arguments and returns a list of shipping order update results.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Other;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    public interface IShippingOrderStatusUpdateExecutor
    {
        List<ShippingOrderUpdateResult> Execute();
    }
}
