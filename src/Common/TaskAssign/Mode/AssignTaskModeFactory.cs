using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    /// <summary>
    /// Holds the work context it is built with for resolving modes.
    /// </summary>
    public class AssignTaskModeFactory : IAssignTaskModeFactory
    {
        private IWmsWorkContext unity;

        public AssignTaskModeFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// The assignment mode of a rule line: named tasks (appointTaskIds) go to the single user by quantity (AssignTaskModeByQty);
        /// otherwise the waiting tasks are spread evenly over the users (AssignTaskModeByAverage). The rule line names no other mode.
        /// </summary>
        public IAssignTaskMode CreateInstance(SCM.WMS7.Service.Common.TaskAssign.Privide.ITaskDataPrivide taskDataPrivide, task_assign_rule_set_detail detail, System.Collections.Generic.List<string> appointTaskIds)
        {
            AssignTaskModeBase mode;
            if (appointTaskIds != null && appointTaskIds.Count > 0)
            {
                var byQty = new AssignTaskModeByQty();
                byQty.Init(0, appointTaskIds);
                mode = byQty;
            }
            else
            {
                mode = new AssignTaskModeByAverage();
            }
            mode.TaskDataPrivide = taskDataPrivide;
            return mode;
        }
    }
}
