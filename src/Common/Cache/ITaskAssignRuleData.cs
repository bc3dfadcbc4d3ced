/*
 * Task assign rule cache: Register takes a task rule id and an optional detail filter, and GetRule
 * and GetDetails return the rule set and its rows.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    public interface ITaskAssignRuleData
    {
        string TaskRuleId { get; }

        void Register(string taskRuleId, Expression<Func<task_assign_rule_set_detail, bool>> detailsFilter = null);

        /// <summary>
        /// Looks up rule ids by user and task type, with an optional filter on the rule set.
        /// </summary>
        List<string> GetRuleIdsByUser(string userId, string taskType, Expression<Func<task_assign_rule_set, bool>> filter = null);

        /// <summary>
        /// User ids can be passed as a params array or as a list.
        /// </summary>
        void SetUserIds(params string[] userIds);

        void SetUserIds(List<string> userIds);

        task_assign_rule_set GetRule();

        List<task_assign_rule_set_detail> GetDetails();

        List<user_lisense_detail> GetAssignUsers(task_assign_rule_set_detail detail);
    }
}
