/*
 * Base for per-record strategies: it sets IsGroupForNewTask to true and leaves grouping to
 * subclasses.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Strategy
{
    public abstract class DeviceInteractiveStrategyPerRecordBase : DeviceInteractiveStrategyBase
    {
        protected DeviceInteractiveStrategyPerRecordBase(DeviceInteractiveTaskBase deviceInteractiveTask, string operation)
            : base(deviceInteractiveTask, operation)
        {
        }

        /// <summary>
        /// Always true for every per-record strategy.
        /// </summary>
        protected override bool IsGroupForNewTask { get { return true; } }
    }
}
