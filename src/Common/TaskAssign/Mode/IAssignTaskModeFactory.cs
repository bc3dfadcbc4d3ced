/*
 * Builds an IAssignTaskMode from a task data provider, one rule set detail and a list of appointed
 * task IDs.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign.Privide;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    /// <summary>
    /// 作业指派实例化模式
    /// </summary>
    public interface IAssignTaskModeFactory
    {
        IAssignTaskMode CreateInstance(ITaskDataPrivide taskDataPrivide, task_assign_rule_set_detail detail, List<string> appointTaskIds);
    }
}
