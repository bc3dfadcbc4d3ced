/*
 * Even distribution mode. Calculator passes straight to the base rounds, which fill the least
 * loaded users first and break ties by assign sequence and then user id.
 */
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign.Privide;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    /// <summary>
    /// 平均分配任务
    /// </summary>
    public class AssignTaskModeByAverage : AssignTaskModeBase
    {
        public override List<AssignTaskResult> Calculator(List<string> taskIds, List<user_lisense_detail> users)
        {
            return base.Calculator(taskIds, users);
        }
    }
}
