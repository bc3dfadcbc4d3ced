/*
 * Status update executor whose parameterless Execute returns ShippingOrderUpdateResult items,
 * which the summary ties to batch saving.
 */
using SCM.WMS7.DTO.Other;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingOrderStatusUpdateProcessor
{
    /// <summary>
    /// 出库状态更新服务结果
    /// 用于批量保存
    /// </summary>
    public interface IShippingOrderStatusUpdateExecutor
    {
        List<ShippingOrderUpdateResult> Execute();
    }
}
