/*
 * Splits shipping stockup details into single-record groups keyed by their shipping order ID, for
 * a strategy whose base marks each group for a new task.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using SCM.WMS7.Model.Models;

    public class DeviceInteractiveOutBoundStockupStrategyPerRecord : DeviceInteractiveStrategyPerRecordBase
    {
        public DeviceInteractiveOutBoundStockupStrategyPerRecord(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        /// <summary>
        /// Input that is not a List of shipping_stockup_detail gives an empty result. Example: rows
        /// R1 and R2 of order S1 give ("S1",[R1]) and ("S1",[R2]), with repeated keys and input
        /// order kept.
        /// </summary>
        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            List<shipping_stockup_detail> shippingOrderDetails = data as List<shipping_stockup_detail>;
            if (shippingOrderDetails == null)
            {
                return new List<Tuple<string, IList>>();
            }

            // foreach 每个明细生成任务
            return shippingOrderDetails.Select(n => new Tuple<string, IList>(
                n.SHIPPING_ORDER_ID,
                new List<shipping_stockup_detail>() { n })).ToList();
        }
    }
}
