using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.TaskAssign.Privide;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.TaskAssign.Mode
{
    /// <summary>
    /// One algorithm that splits waiting tasks among licensed users.
    /// </summary>
    public interface IAssignTaskMode
    {
        /// <summary>
        /// Upper limit on tasks per user; null means the mode sets no cap of its own.
        /// </summary>
        int? MaxTaskCount { get; set; }
        /// <summary>
        /// 计算一个员工可以分配的任务数量
        /// </summary>
        /// <param name="taskIds"></param>
        /// <param name="users"></param>
        /// <returns></returns>
        List<AssignTaskResult> Calculator(List<string> taskIds, List<user_lisense_detail> users);
    }

    /// <summary>
    /// Picks the algorithm from a rule detail; appointed task ids switch it from automatic to
    /// manual assignment.
    /// </summary>
    public interface IAssignTaskModeFactory
    {
        /// <summary>
        /// 创建任务分配算法实例
        /// </summary>
        /// <param name="taskDataPrivide"></param>
        /// <param name="detail"></param>
        /// <param name="appointTaskIds">指派任务，为空时表示自动分配</param>
        /// <returns></returns>
        IAssignTaskMode CreateInstance(ITaskDataPrivide taskDataPrivide, task_assign_rule_set_detail detail, List<string> appointTaskIds);

    }
}
