/*
 * Caches one task assign rule set, its ordered detail lines and the users licensed for each line,
 * all tied to the id passed to Register. GetRule and GetDetails load lazily. GetAssignUsers loads
 * the users for every detail line in one query on first use, then answers per line from a map.
 * SetUserIds narrows that user query, so it must be called before the first GetAssignUsers after a
 * Register to take effect. GetRuleIdsByUser queries by user and does not depend on the registered
 * rule.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 任务派发规则
    /// </summary>
    public class TaskAssignRuleData : ITaskAssignRuleData
    {
        protected CrudRepositoryBase repo;

        /// <summary>The services its fields hold, from the container (no constructor set them).</summary>
        public TaskAssignRuleData(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }
        private task_assign_rule_set taskRule;
        private List<task_assign_rule_set_detail> taskRuleDetails;
        private Expression<Func<task_assign_rule_set_detail, bool>> detailsFilter;

        /// <summary>
        /// Keyed by detail LINE_ID, holding the user license rows for that line.
        /// </summary>
        private Dictionary<decimal, List<user_lisense_detail>> assignUsers;

        /// <summary>
        /// Optional user filter, where null means no filter. Reset does not clear it, so it carries
        /// over to the next registered rule.
        /// </summary>
        private List<string> userIds;

        /// <summary>
        /// 当前任务派发规则ID
        /// </summary>
        public string TaskRuleId { get; private set; }
        /// <summary>
        /// 当前派发任务明细行ID
        /// </summary>
        public decimal LineId { get; private set; }
        /// <summary>
        /// 是否已经初始化
        /// </summary>
        public bool IsRegistered { get { return !string.IsNullOrEmpty(TaskRuleId); } }

        /// <summary>
        /// 提前注册数据
        /// </summary>
        /// <param name="taskRuleId">任务派发规则ID</param>
        /// <param name="detailsFilter">任务派发规则明细查询条件</param>
        public void Register(string taskRuleId, Expression<Func<task_assign_rule_set_detail, bool>> detailsFilter = null)
        {
            // Registering the same non-empty id again keeps the cache and ignores the new
            // detailsFilter, so the earlier filter stays in force.
            if (!string.IsNullOrEmpty(taskRuleId) && taskRuleId == TaskRuleId)
                return;
            // Reset runs before the id changes, so a null or empty id leaves nothing cached and
            // IsRegistered false.
            Reset();
            TaskRuleId = taskRuleId;
            this.detailsFilter = detailsFilter;
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            taskRule = null;
            taskRuleDetails = null;
            assignUsers = null;
        }

        /// <summary>
        /// 获取派发规则
        /// </summary>
        /// <returns></returns>
        public task_assign_rule_set GetRule()
        {
            if (taskRule != null)
                return taskRule;
            if (IsRegistered)
            {
                taskRule = repo.GetByID<task_assign_rule_set>(TaskRuleId);
            }
            return taskRule;
        }

        /// <summary>
        /// 获取任务派发规则明细
        /// </summary>
        /// <returns></returns>
        public List<task_assign_rule_set_detail> GetDetails()
        {
            if (taskRuleDetails != null)
                return taskRuleDetails;
            if (IsRegistered)
            {
                var queryable = repo.GetQueryableByQuery<task_assign_rule_set_detail>(n => n.TASK_ASSIGN_RULE_ID == TaskRuleId);
                if (detailsFilter != null)
                {
                    queryable = queryable.Where(detailsFilter);
                }
                taskRuleDetails = queryable.OrderBy(n => n.EXECUTE_SEQ_NO).ThenBy(n => n.LINE_ID).ToList();
            }
            // An unregistered call gets a fresh empty list, which is not cached.
            return taskRuleDetails ?? new List<task_assign_rule_set_detail>();
        }

        /// <summary>
        /// 根据明细获取分配人
        /// </summary>
        /// <param name="detail"></param>
        /// <returns></returns>
        public List<user_lisense_detail> GetAssignUsers(task_assign_rule_set_detail detail)
        {
            if (assignUsers == null)
            {
                // Because the lines come from GetDetails, the detailsFilter from Register also
                // limits which lines get users.
                var lineIds = GetDetails().Select(n => n.LINE_ID).Cast<decimal?>().ToList();
                if (lineIds.Count > 0)
                {
                    var queryable = repo.GetQueryableByQuery<user_lisense_detail>(n => n.TASK_ASSIGN_RULE_ID == TaskRuleId && lineIds.Contains(n.TASK_ASSIGN_RULE_LINE_ID));
                    if (userIds != null)
                    {
                        // An empty userIds list matches no user, so every line then gets an empty
                        // list.
                        queryable = queryable.Where(n => userIds.Contains(n.USER_ID));
                    }

                    // Grouping runs in memory after ToList and gives one list per line id that has
                    // at least one user.
                    assignUsers = queryable.ToList().GroupBy(n => n.TASK_ASSIGN_RULE_LINE_ID)
                          .ToDictionary(n => n.Key.Value, n => n.ToList());
                }
                else
                {
                    assignUsers = new Dictionary<decimal, List<user_lisense_detail>>();
                }

            }
            // A line with no users gets a new empty list, not a map entry. LINE_ID must have a
            // value, or .Value throws.
            if (!assignUsers.ContainsKey(detail.LINE_ID.Value))
                return new List<user_lisense_detail>();
            return assignUsers[detail.LINE_ID.Value];
        }

        /// <summary>
        /// 根据用户ID获取派发规则ID
        /// </summary>
        /// <param name="userId">用户ID</param>
        /// <param name="taskType">规则类型，WAVE/OUTBOUND</param>
        /// <param name="filter">派发规则过滤条件</param>
        /// <returns></returns>
        public List<string> GetRuleIdsByUser(string userId, string taskType, Expression<Func<task_assign_rule_set, bool>> filter = null)
        {
            var ruleIds = repo.GetQueryableByQuery<user_lisense_detail>(n => n.USER_ID == userId)
                .Select(n => n.TASK_ASSIGN_RULE_ID).Distinct().ToList();
            // The rule ids this user holds license lines for are kept only where TASK_ASSIGN_TYPE
            // equals taskType. The caller's filter, if given, is then applied to them.
            var ruleIdsQuery = repo.GetQueryableByQuery<task_assign_rule_set>(n => ruleIds.Contains(n.TASK_ASSIGN_RULE_ID) && n.TASK_ASSIGN_TYPE == taskType);
            if (filter != null)
            {
                ruleIdsQuery = ruleIdsQuery.Where(filter);
            }
            return ruleIdsQuery.Select(n => n.TASK_ASSIGN_RULE_ID).ToList().ToList();
        }

        /// <summary>
        /// 设置分配人
        /// </summary>
        /// <param name="userIds"></param>
        public void SetUserIds(params string[] userIds)
        {
            // Calling with no arguments sets an empty list, which then matches no users. A null
            // array makes ToList throw.
            SetUserIds(userIds.ToList());
        }

        public void SetUserIds(List<string> userIds)
        {
            this.userIds = userIds;
        }

    }
}
