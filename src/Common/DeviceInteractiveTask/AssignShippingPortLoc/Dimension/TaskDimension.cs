/*
 * Makes each device task its own grouping key. Id is the task's own id, or a newly generated GUID
 * when that id is blank, and it is cached once set. GetShippingPortLoc always returns null, so a
 * task never reuses another task's location. The count query filters by this task's MODULE instead
 * of the fixed OutBound.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Threading.Tasks;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.AssignShippingPortLoc.Dimension
{
    /// <summary>
    /// 任务维度
    /// </summary>
    public class TaskDimension : DimensionBase
    {
        /// <summary>
        /// 缓存ID
        /// </summary>
        private string id;

        /// <summary>
        /// 维度标识
        /// </summary>
        protected override string Dimension => ExitAssignDimension.Task.OrdinalCode();

        /// <summary>
        /// ID
        /// </summary>
        public override string Id
        {
            get
            {
                // A non-blank cached id is returned first, so a generated GUID stays the same
                // across calls.
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id;
                }

                if (!string.IsNullOrWhiteSpace(task.DEVICE_INTERACTIVE_TASK_ID))
                {
                    // The task's own id is cached from here on, so a later Init with a different
                    // task does not change it.
                    id = task.DEVICE_INTERACTIVE_TASK_ID;
                    return id;
                }

                // A task with no id yet still gets a stable, unique key for cache and count
                // entries.
                id = CommonMethod.GenerateGUID();
                return id;
            }
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="unity"></param>
        public TaskDimension(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 内联
        /// </summary>
        /// <returns></returns>
        protected override string BuildInnerJoin()
        {
            return null;
        }

        /// <summary>
        /// SQL条件
        /// </summary>
        /// <returns></returns>
        protected override string BuildSqlWhere()
        {
            return $" AND dit.{nameof(device_interactive_task.DEVICE_INTERACTIVE_TASK_ID)} =@Id";
        }

        protected override string BuildSelect()
        {
            return $", dit.{nameof(device_interactive_task.DEVICE_INTERACTIVE_TASK_ID)} AS Id";
        }

        /// <summary>
        /// Always returns null, so location reuse by dimension value never applies per task.
        /// </summary>
        public override string GetShippingPortLoc()
        {
            return null;
        }

        /// <summary>
        /// The module comes from the task, and a null task gives null, which the count query sends
        /// as an empty string.
        /// </summary>
        protected override string GetModule()
        {
            return task?.MODULE;
        }
    }
}
