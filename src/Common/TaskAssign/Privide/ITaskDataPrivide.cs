/*
 * Declares a rule-driven source of task data for assignment, and the factory that builds it. A
 * provider is set up by Init from a task_assign_rule_set_detail. It then lists waiting task ids,
 * records assignments to a user one task or many at a time, and loads and reads per-user assigned
 * counts. It also lists a user's assigned task ids. The factory selects a provider either from
 * ITaskAssignRuleData or from a type string.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Privide;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    /// <summary>
    /// 任务数据提供者
    /// </summary>
    public interface ITaskDataPrivide
    {
        void Init(task_assign_rule_set_detail rule);
        /// <summary>
        /// 获取待分配任务Id
        /// </summary>
        /// <returns></returns>
        List<string> GetWaitAssignIds(List<ConditionItem> additionalConditions);
        /// <summary>
        /// 分配用户
        /// </summary>
        /// <param name="user"></param>
        /// <param name="taskId"></param>
        void AssignUser(user_lisense_detail user, string taskId);
        /// <summary>
        /// Batch form of the single-task overload above, taking one user and many task ids.
        /// </summary>
        void AssignUser(user_lisense_detail user, List<string> taskIds);
        /// <summary>
        /// 加载已分配数量
        /// </summary>
        void LoadAssignedQty(List<user_lisense_detail> users);

        int GetAssignedQty(user_lisense_detail user);

        /// <summary>
        /// 获取已分配的任务Id
        /// </summary>
        /// <returns></returns>
        List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null);


    }



    public interface ITaskDataPrivideFactory
    {
        ITaskDataPrivide CreatePrivide(ITaskAssignRuleData taskRuleData);
        ITaskDataPrivide CreatePrivide(string type);
    }
}
