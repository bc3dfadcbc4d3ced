/*
 * Task data provider for assignment: Init binds a rule set detail, GetWaitAssignIds lists IDs
 * awaiting assignment under extra conditions, the AssignUser overloads give one or many task IDs
 * to a user, LoadAssignedQty and GetAssignedQty handle per-user assigned counts.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    /// <summary>
    /// 作业数据提供类
    /// </summary>
    public interface ITaskDataPrivide
    {
        void Init(task_assign_rule_set_detail rule);
        List<string> GetWaitAssignIds(List<ConditionItem> additionalConditions);
        void AssignUser(user_lisense_detail user, string taskId);

        void AssignUser(user_lisense_detail user, List<string> taskIds);
        void LoadAssignedQty(List<user_lisense_detail> users);
        int GetAssignedQty(user_lisense_detail user);

        List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null);
    }
}
