/*
 * Base for the grouping strategies that feed a DeviceInteractiveTaskBase. A subclass splits detail
 * rows into groups keyed by order id. SendTask then looks up each group's master and passes it to
 * the task with the stored operation name. It either resets after every group or finishes once at
 * the end. The task is told up front whether the run is multi-order and which merge check to use,
 * so SetCanMergeProcess must be called before SendTask for a merge check to reach it.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    using SCM.WMS7.Service.Common.Processor;
    using System;
    using System.Collections;
    using System.Collections.Generic;

    /// <summary>
    /// 设备任务分配生成策略基类
    /// </summary>
    public abstract class DeviceInteractiveStrategyBase
    {
        /// <summary>
        /// 操作类型
        /// </summary>
        private readonly string operation;
        /// <summary>
        /// Every group is sent through this task. Its multi-order flag and merge check are
        /// overwritten at the start of each SendTask.
        /// </summary>
        private readonly DeviceInteractiveTaskBase deviceInteractiveTask;

        /// <summary>
        /// 判定任务作为一个订单进行下发
        /// </summary>
        protected abstract bool IsGroupForNewTask { get; }

        /// <summary>
        /// 多进单出是否能合并任务判断
        /// </summary>
        private IDeviceTaskIsCanMergeProcess canMergeProcess;

        /// <summary>
        /// 明细数据分组
        /// </summary>
        /// <param name="data">明细数据</param>
        /// <returns>按订单号分组的明细</returns>
        protected abstract List<Tuple<string, IList>> GroupData(IList data);

        /// <summary>
        /// Initializes a new instance of the <see cref="DeviceInteractiveStrategyBase" /> class.
        /// </summary>
        /// <param name="deviceInteractiveTask"></param>
        /// <param name="operation"></param>
        public DeviceInteractiveStrategyBase(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
        {
            this.deviceInteractiveTask = deviceInteractiveTask;
            this.operation = operation;
        }

        /// <summary>
        /// 设置可合并任务判定
        /// </summary>
        /// <param name="canMergeProcess"></param>
        public void SetCanMergeProcess(IDeviceTaskIsCanMergeProcess canMergeProcess)
        {
            this.canMergeProcess = canMergeProcess;
        }

        /// <summary>
        ///  下发任务
        /// </summary>
        /// <param name="masters">订单数据</param>
        /// <param name="data">明细数据</param>
        public virtual void SendTask(Dictionary<string, object> masters, IList data)
        {
            var value = GroupData(data);
            var isMulitOrder = !IsGroupForNewTask;
            // Both settings are pushed before the loop so they apply to every group. If
            // SetCanMergeProcess was never called, null is passed.
            deviceInteractiveTask.SetIsMulitOrder(isMulitOrder);
            deviceInteractiveTask.SetCanMergeProcess(canMergeProcess);
            // Per-order strategies reset after each sent group, so three orders give three tasks.
            // All-at-once strategies never reset; instead they call MulitOrderComplete once after
            // the loop, even when no group was sent.
            foreach (var dicValue in value)
            {
                // Groups with no matching master are skipped without notice. masters is a
                // Dictionary, so a null group key makes ContainsKey throw ArgumentNullException.
                if (!masters.ContainsKey(dicValue.Item1))
                    continue;

                var master = masters[dicValue.Item1];

                // 任务下发处理
                deviceInteractiveTask.SendTask<object, IList>(operation, master, dicValue.Item2);

                // 写入设备任务（每次写入都是一个任务下发）
                if (IsGroupForNewTask)
                    deviceInteractiveTask.ResetToForNewTask();
            }

            // 多订单分配任务生成件任务
            if (isMulitOrder)
                deviceInteractiveTask.MulitOrderComplete(operation);
        }
    }
}
