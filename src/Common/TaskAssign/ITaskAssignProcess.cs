/*
 * Declares the contract for assigning tasks to users. Init takes a task type. AssignByUser takes a
 * user and optional appointed task ids, and AssignByRule takes a rule id. Data exposes the
 * resulting AssignTaskResult list. The two query methods return task id lists for one user. Every
 * method with extra ConditionItem filters defaults them to null.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.TaskAssign
{
    public interface ITaskAssignProcess
    {
        /// <summary>
        /// Holds the results of assignment as AssignTaskResult entries.
        /// </summary>
        List<AssignTaskResult> Data { get; }
        /// <summary>
        /// 获取已分配任务Id
        /// </summary>
        /// <returns></returns>
        List<string> GetAssingedTaskIds(string userId, List<ConditionItem> additionalConditions = null);
        List<string> GetUnassingedTaskIdsByUser(String userId, List<ConditionItem> additionalConditions = null);
        void Init(string taskType);

        /// <summary>
        /// 指定用户分配任务
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="appointTaskIds"></param>
        void AssignByUser(string userId,List<string> appointTaskIds = null, List<ConditionItem> additionalConditions = null);
        /// <summary>
        /// 按规则分配
        /// </summary>
        /// <param name="ruleId"></param>
        void AssignByRule(string ruleId, List<ConditionItem> additionalConditions = null);
    }
}
