/*
 * Task assignment process: Init takes a task type, tasks go to users through AssignByUser, with
 * optional appointed IDs and extra conditions, or through AssignByRule, the two Get methods list a
 * user's assigned and unassigned task IDs, and Data exposes AssignTaskResult items.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.TaskAssign
{
    /// <summary>
    /// 作业指派处理接口
    /// </summary>
    public interface ITaskAssignProcess
    {
        List<AssignTaskResult> Data { get; }
        /// <summary>
        /// 获取用户已经被指派的任务ID
        /// </summary>
        List<string> GetAssingedTaskIds(string userId, List<ConditionItem> additionalConditions = null);

        /// <summary>
        /// 获取用户未指派的任务ID
        /// </summary>
        List<string> GetUnassingedTaskIdsByUser(string userId, List<ConditionItem> additionalConditions = null);

        /// <summary>
        /// 初始化作业指派
        /// </summary>
        void Init(string taskType);

        /// <summary>
        /// 手动进行作业指派
        /// </summary>
        void AssignByUser(string userId, List<string> appointTaskIds = null, List<ConditionItem> additionalConditions = null);
        /// <summary>
        /// 手动进行作业指派
        /// </summary>
        void AssignByRule(string ruleId, List<ConditionItem> additionalConditions);
    }
}
