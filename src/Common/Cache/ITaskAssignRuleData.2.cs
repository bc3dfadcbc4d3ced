/*
 * Caches task assignment rule sets. Register binds one rule set id with an optional detail filter.
 * GetRule, GetDetails and GetAssignUsers then read the set, its details and the users assigned to
 * a given detail.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extend;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;


namespace SCM.WMS7.Service.Common.Cache
{
    public interface ITaskAssignRuleData
    {
        string TaskRuleId { get; }

        void Register(string taskRuleId, Expression<Func<task_assign_rule_set_detail, bool>> detailsFilter = null);

        /// <summary>
        /// Finds rule set ids for one user and task type, optionally narrowed by a filter on rule
        /// sets.
        /// </summary>
        List<string> GetRuleIdsByUser(string userId, string taskType, Expression<Func<task_assign_rule_set, bool>> filter = null);

        void SetUserIds(params string[] userIds);

        void SetUserIds(List<string> userIds);

        task_assign_rule_set GetRule();

        List<task_assign_rule_set_detail> GetDetails();

        List<user_lisense_detail> GetAssignUsers(task_assign_rule_set_detail detail);
    }
}
