/*
 * Stock-up strategy that sends all rows at once. Every shipping_stockup_detail row forms its own
 * group under its SHIPPING_ORDER_ID, and the inherited SendTask passes each group to the matching
 * order master.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 出库备货-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveOutBoundStockupStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveOutBoundStockupStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // Input order is kept, and there is one group per row, so the group count equals the
            // row count.
            var list = data.ToList<shipping_stockup_detail>(",");
            if (list == null)
                return new List<Tuple<string, IList>>();

            // 逐一完成记录
            return list.Select(n => new Tuple<string, IList>(n.SHIPPING_ORDER_ID, new List<shipping_stockup_detail> { n })).ToList();
        }
    }
}
