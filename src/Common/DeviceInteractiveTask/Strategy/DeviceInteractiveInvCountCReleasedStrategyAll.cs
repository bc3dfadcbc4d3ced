/*
 * Inventory-count strategy that makes every inv_count_detail item its own group, keyed by
 * INVCOUNT_ID. It uses the per-item hook of the all-at-once base instead of replacing the list
 * split.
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
    public class DeviceInteractiveInvCountCReleasedStrategyAll : DeviceInteractiveStrategyAllBase
    {
        public DeviceInteractiveInvCountCReleasedStrategyAll(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override Tuple<string, IList> GroupData(object data)
        {
            // Any other item type aborts the whole send with an ArgumentException that names that
            // type.
            if (!(data is inv_count_detail invCountDetail))
                throw new ArgumentException("data type[" + data.GetType().Name + "] must be inv_count_detail");

            return new Tuple<string, IList>(invCountDetail.INVCOUNT_ID, new List<inv_count_detail> { invCountDetail });
        }
    }
}
