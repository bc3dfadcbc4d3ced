/*
 * Splits outbound shipping order details into single-record groups keyed by shipping order ID, for
 * a strategy whose base marks each group for a new task.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using SCM.WMS7.Model.Models;

    public class DeviceInteractiveOutBoundNewStrategyPerRecord : DeviceInteractiveStrategyPerRecordBase
    {
        public DeviceInteractiveOutBoundNewStrategyPerRecord(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        /// <summary>
        /// Any input that is not a List of shipping_order_detail gives no groups. Example: details
        /// D1 and D2 of order S1 give ("S1",[D1]) and ("S1",[D2]), so keys can repeat and input
        /// order is kept.
        /// </summary>
        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            List<shipping_order_detail> shippingOrderDetails = data as List<shipping_order_detail>;
            if (shippingOrderDetails == null)
            {
                return new List<Tuple<string, IList>>();
            }

            // foreach 每个明细生成任务
            return shippingOrderDetails.Select(n => new Tuple<string, IList>(
                n.SHIPPING_ORDER_ID,
                new List<shipping_order_detail>() { n })).ToList();
        }
    }
}
