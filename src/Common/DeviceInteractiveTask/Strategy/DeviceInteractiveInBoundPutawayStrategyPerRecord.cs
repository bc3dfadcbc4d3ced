/*
 * Per-record putaway strategy. It emits one group per putaway_task_detail row, keyed by
 * RECEIPT_ID, for the base SendTask to send.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// 入库上架-逐条下发记录
    /// </summary>
    public class DeviceInteractiveInBoundPutawayStrategyPerRecord : DeviceInteractiveStrategyPerRecordBase
    {
        public DeviceInteractiveInBoundPutawayStrategyPerRecord(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            // Only an actual List<putaway_task_detail> is accepted. Any other IList, even one
            // holding the same rows, and null all produce no groups.
            if (!(data is List<putaway_task_detail> list))
                return new List<Tuple<string, IList>>();

            return list.Select(n => new Tuple<string, IList>(n.RECEIPT_ID, new List<putaway_task_detail> { n })).ToList();
        }
    }
}
