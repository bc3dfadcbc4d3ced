/*
 * Uses the same grouping as the C-released variant: each inv_count_detail item becomes a
 * one-element group keyed by INVCOUNT_ID, built through the all-at-once base's per-item hook.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Model.Models;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// 库存盘点-一次性下发所有记录
    /// </summary>
    public class DeviceInteractiveInvCountRCReleasedStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveInvCountRCReleasedStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override Tuple<string, IList> GroupData(object data)
        {
            // The base walks the whole list before sending, so one wrong-typed item throws
            // ArgumentException for the entire batch before anything is sent.
            if (!(data is inv_count_detail invCountDetail))
                throw new ArgumentException("data type[" + data.GetType().Name + "] must be inv_count_detail");

            return new Tuple<string, IList>(invCountDetail.INVCOUNT_ID, new List<inv_count_detail> { invCountDetail });
        }
    }
}
