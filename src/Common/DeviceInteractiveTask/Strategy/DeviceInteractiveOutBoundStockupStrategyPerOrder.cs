/*
 * Per-order stock-up strategy. It groups shipping_stockup_detail rows by SHIPPING_ORDER_ID so each
 * order's rows go out as one task, with the base resetting to a new task between orders.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 出库 备货 按订单产生设备任务
    /// </summary>
    public class DeviceInteractiveOutBoundStockupStrategyPerOrder : DeviceInteractiveStrategyPerOrderBase
    {
        public DeviceInteractiveOutBoundStockupStrategyPerOrder(
            DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // Only a concrete List<shipping_stockup_detail> is grouped. Anything else, including
            // null, yields no groups, so nothing is sent.
            if (!(data is List<shipping_stockup_detail> list))
                return new List<Tuple<string, IList>>();

            return list.GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new Tuple<string, IList>(n.Key, n.ToList())).ToList();
        }
    }
}
