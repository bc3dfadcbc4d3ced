/*
 * Base for strategies that send every group into one accumulating task. It turns off per-group
 * resets and, by default, splits a list by calling a per-item hook for each element.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// 全明细进行设备任务处理
    /// </summary>
    public abstract class DeviceInteractiveStrategyAllBase : DeviceInteractiveStrategyBase
    {
        /// <summary>
        /// False makes SendTask mark the task as multi-order and call MulitOrderComplete once,
        /// after all groups are sent.
        /// </summary>
        protected override bool IsGroupForNewTask => false;

        protected DeviceInteractiveStrategyAllBase(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        protected override List<Tuple<string, IList>> GroupData(IList data)
        {
            var groupedData = new List<Tuple<string, IList>>();
            // An empty list returns no groups without calling the hook. A subclass that overrides
            // neither overload hits NotSupportedException on the first item.
            foreach (var d in data)
            {
                groupedData.Add(GroupData(d));
            }
            return groupedData;
        }

        /// <summary>
        /// 单一数据分组
        /// </summary>
        protected virtual Tuple<string, IList> GroupData(object data)
        {
            throw new NotSupportedException();
        }
    }
}
