/*
 * Base for strategies that send each group as its own task. True makes SendTask reset after every
 * group and skip the multi-order completion.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    /// <summary>
    /// 对每个订单下发任务
    /// </summary>
    public abstract class DeviceInteractiveStrategyPerOrderBase : DeviceInteractiveStrategyBase
    {
        protected override bool IsGroupForNewTask => true;

        protected DeviceInteractiveStrategyPerOrderBase(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }
    }
}
