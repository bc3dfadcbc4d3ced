/*
 * Default task-location lookup. It reads the location from the LOC property of
 * device_interactive_task_detail and builds an In filter on LOC that matches any of the given
 * location ids.
 */
namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.TaskLoc
{
    using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
    using System.Collections.Generic;
    using System.Reflection;

    /// <summary>
    /// 任务库位交互获取实现
    /// </summary>
    public class TaskLocBase : ITaskLoc
    {
        /// <summary>
        /// 获取自定义库位字段
        /// </summary>
        public virtual PropertyInfo LocField => typeof(SCM.WMS7.Model.Models.device_interactive_task_detail).GetProperty("LOC");

        /// <summary>
        /// 生成自定义库位交互过滤条件
        /// </summary>
        /// <param name="locIds">库位id集合</param>
        /// <returns>过滤条件</returns>
        public virtual ConditionItem GenerateDeviceTaskLocFilter(List<string> locIds)
        {
            // Subclasses should override this together with LocField so both use the same column,
            // as PutawayTaskLoc does with TO_LOC.
            return new ConditionItem { Field = "LOC", Method = QueryMethod.In, Value = locIds };
        }
    }
}
