/*
 * Outbound pick strategy that sends everything in one batch. shipping_pick_detail rows become
 * single-row groups keyed by SHIPPING_ORDER_ID, the same split the allocation strategy uses.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 出库拣货-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveOutBoundPickStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveOutBoundPickStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // Returning an empty list on a null conversion still lets SendTask call
            // MulitOrderComplete, with no rows sent.
            var list = data.ToList<shipping_pick_detail>(",");
            if (list == null)
                return new List<Tuple<string, IList>>();

            // 逐一完成记录
            return list.Select(n => new Tuple<string, IList>(n.SHIPPING_ORDER_ID, new List<shipping_pick_detail> { n })).ToList();
        }
    }
}
