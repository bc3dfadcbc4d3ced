/*
 * Inbound putaway strategy that sends everything in one batch. It splits putaway_task_detail rows
 * into one group per row, keyed by RECEIPT_ID, so the inherited SendTask sends each row against
 * its receipt master within a single multi-order run.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 入库上架-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveInBoundPutawayStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveInBoundPutawayStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        /// <summary>
        /// 是否需要处理
        /// </summary>
        protected virtual bool IsValid => false;

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // If conversion yields null, an empty group list is returned. SendTask then sends
            // nothing but still calls MulitOrderComplete.
            var list = data.ToList<putaway_task_detail>(",");
            if (list == null)
                return new List<Tuple<string, IList>>();

            // 逐一完成记录
            return list.Select(n => new Tuple<string, IList>(n.RECEIPT_ID, new List<putaway_task_detail> { n })).ToList();
        }
    }
}
