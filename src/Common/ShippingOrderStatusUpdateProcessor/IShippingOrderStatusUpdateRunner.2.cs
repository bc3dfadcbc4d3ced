/*
 * Result runner with a parameterless Run returning a list of ShippingOrderUpdateResult.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    /// <summary>
    /// 结果处理器
    /// </summary>
    public interface IShippingOrderStatusUpdateRunner
    {
        List<ShippingOrderUpdateResult> Run();
    }
}
