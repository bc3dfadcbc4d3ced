/*
 * Putaway variant of the task-location lookup. It points both the reflected location property and
 * the generated filter at TO_LOC of device_interactive_task_detail instead of LOC.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.TaskLoc
{
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// 上架任务交互自定义库位字段获取
    /// </summary>
    public class PutawayTaskLoc : TaskLocBase
    {
        public override PropertyInfo LocField => typeof(SCM.WMS7.Model.Models.device_interactive_task_detail).GetProperty("TO_LOC");

        public override ConditionItem GenerateDeviceTaskLocFilter(List<string> locIds)
        {
            return new ConditionItem { Field = "TO_LOC", Method = QueryMethod.In, Value = locIds };
        }
    }
}
