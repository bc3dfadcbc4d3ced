/*
 * Per-order strategy for new outbound orders. It groups shipping_order_detail rows by
 * SHIPPING_ORDER_ID so the base sends each order's lines together and resets to a new task after
 * each order.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 出库 新建 按订单产生设备任务
    /// </summary>
    public class DeviceInteractiveOutBoundNewStrategyPerOrder : DeviceInteractiveStrategyPerOrderBase
    {
        public DeviceInteractiveOutBoundNewStrategyPerOrder(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            if (!(data is List<shipping_order_detail> list))
                return new List<Tuple<string, IList>>();

            // Example: rows for orders A, B, A give two groups, A with two rows and B with one.
            // Groups come out in order of first appearance.
            return list.GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new Tuple<string, IList>(n.Key, n.ToList())).ToList();
        }
    }
}
