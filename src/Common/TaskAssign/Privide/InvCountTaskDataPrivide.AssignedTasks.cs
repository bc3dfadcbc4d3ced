/*
 * Supplies inventory-count task data to the task-assignment base class: it selects candidate count
 * headers, builds query conditions over count detail rows, counts and lists tasks already held by
 * users, picks unassigned task ids and writes assignments back. A task is identified by
 * INVCOUNT_TASK_ID and may span several detail rows. The header id list is loaded once through
 * InvCountIds and shared by the condition builder and every counting method, so they all work on
 * the same set of counts. The counting and saving methods read Rule from the base class.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.Extention;
using Quantum.FrameworkCore.EFEx.QueryProvider;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Class;
using SCM.WMS7.DTO.DTO;
using SCM.WMS7.DTO.DTO.TaskAssign;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Handler;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Server;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    public class InvCountTaskDataPrivide : TaskDataPrivideBase
    {
        /// <summary>
        /// Used only by GetWaitAssignIds, which initialises it with the table kinds on each call.
        /// </summary>
        DynamicInvCountTaskRepository repo;
        public InvCountTaskDataPrivide(DynamicInvCountTaskRepository repo, CrudRepositoryBase taskRepo, UnitOfWorkWrap<scmwmsContext> unitOfWork, IConstraintService constraintService) : base(taskRepo, unitOfWork, constraintService)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Null means not loaded yet. Once filled, the list is kept for the life of the instance,
        /// so later status changes to the headers are not seen.
        /// </summary>
        private List<string> invcountIds;
        private List<string> InvCountIds
        {
            get
            {
                if (invcountIds == null)
                {
                    QueryModel queryModel = new QueryModel();
                    // A null table name gives unqualified field names, because this query runs
                    // directly on inv_count rather than on a joined set.
                    BuildInvCountConditions(queryModel.Items, null);
                    invcountIds = taskRepo.GetQueryableByQuery<inv_count>().Where(queryModel).Select(n => n.INVCOUNT_ID).ToList();
                }
                return invcountIds;
            }
        }

        /// <summary>
        /// Appends to the caller's list and returns that same list, header conditions first.
        /// </summary>
        protected override List<ConditionItem> BuildTaskConditions(List<ConditionItem> conditions)
        {
            BuildInvCountIdConditions(conditions);
            BuildInvCountDetailConditions(conditions);
            return conditions;
        }

        /// <summary>
        /// The field is qualified with the upper-cased entity name, so nameof(inv_count) becomes
        /// "INV_COUNT.INVCOUNT_ID".
        /// </summary>
        private void BuildInvCountIdConditions(List<ConditionItem> conditions)
        {
            var tableName = nameof(inv_count).ToUpper();
            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.{nameof(inv_count.INVCOUNT_ID)}",
                Method = QueryMethod.In,
                Value = InvCountIds.ToArray()
            });
        }

        /// <summary>
        /// 构建盘点的条件
        /// </summary>
        private void BuildInvCountConditions(List<ConditionItem> conditions, string tableName)
        {
            //excel盘点的状态，复盘，部分确认，确认，关闭
            conditions.Add(new ConditionItem()
            {
                Field = tableName == null ? nameof(inv_count.INVCOUNT_STATUS_SC) : $"{tableName}.{nameof(inv_count.INVCOUNT_STATUS_SC)}",
                Method = QueryMethod.NotIn,
                Value = new int[] { InvCountStatus.Recounted, InvCountStatus.PartConfirmed, InvCountStatus.Confirmed, InvCountStatus.Closed }
            });
            conditions.Add(new ConditionItem()
            {
                Field = tableName == null ? nameof(inv_count.INVCOUNT_MODE_SC) : $"{tableName}.{nameof(inv_count.INVCOUNT_MODE_SC)}",
                Value = "Task"
            });
        }

        private void BuildInvCountDetailConditions(List<ConditionItem> conditions)
        {
            var tableName = nameof(inv_count_detail).ToUpper();
            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.{nameof(inv_count_detail.INVCOUNT_STATUS_SC)}",
                Value = InvCountStatus.New
            });

            // These two items carry the same OrGroup and so form one group. The second matches
            // ASSIGN_BY equal to an empty string, while the first sets no Value.
            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.{nameof(inv_count_detail.ASSIGN_BY)}",
                OrGroup = nameof(inv_count_detail.ASSIGN_BY)
            });
            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.{nameof(inv_count_detail.ASSIGN_BY)}",
                Value = string.Empty,
                OrGroup = nameof(inv_count_detail.ASSIGN_BY)
            });

            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.{nameof(inv_count_detail.ASSIGN_DATE)}"
            });

            // Keeps only detail rows that already belong to a task, since tasks are keyed by this
            // id.
            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.{nameof(inv_count_detail.INVCOUNT_TASK_ID)}",
                Method = QueryMethod.NotEqual,
                Value = string.Empty
            });
        }

        /// <summary>
        /// Gives "INV_COUNT_DETAIL.INVCOUNT_TASK_ID", the same qualified name used in the detail
        /// conditions.
        /// </summary>
        protected override string GetTaskFiled()
        {
            var tableName = nameof(inv_count_detail).ToUpper();
            return $"{tableName}.{nameof(inv_count_detail.INVCOUNT_TASK_ID)}";
        }

        /// <summary>
        /// Each task is credited to only one user: the smallest ASSIGN_BY among its New rows under
        /// the current rule line. For example, if task T1 has rows for "u2" and "u1" and task T2
        /// has one row for "u2", the result is {u1: 1, u2: 1}. Users who hold no tasks are missing
        /// from the dictionary rather than mapped to zero.
        /// </summary>
        protected override Dictionary<string, int> GetAssignedTasks(List<user_lisense_detail> users)
        {
            var invCountIds = InvCountIds;
            // If there are no candidate headers, the query is skipped and the result is empty.
            if (invCountIds.Count == 0) return new Dictionary<string, int>();
            var userIds = users.Select(n => n.USER_ID).Distinct().ToList();
            var data = (from dt in taskRepo.GetQueryableByQuery<inv_count_detail>(n =>
                            invCountIds.Contains(n.INVCOUNT_ID) && n.INVCOUNT_STATUS_SC == InvCountStatus.New && userIds.Contains(n.ASSIGN_BY) &&
                            n.TASK_ASSIGN_RULE_ID == Rule.TASK_ASSIGN_RULE_ID && n.TASK_ASSIGN_RULE_LINE_ID == Rule.LINE_ID)
                        select new { dt.ASSIGN_BY, dt.INVCOUNT_TASK_ID }).GroupBy(n => n.INVCOUNT_TASK_ID)
                        .Select(n => n.Select(m => m.ASSIGN_BY).Min()).GroupBy(n => n)
                        .Select(n => new { UserId = n.Key, AssignedQty = n.Count() }).ToList().ToDictionary(n => n.UserId, n => n.AssignedQty);

            return data;

        }
        /// <summary>
        /// Counts the distinct task ids in which this user has New rows under the current rule
        /// line. Unlike GetAssignedTasks, a task shared by several users counts once for each of
        /// them. Returns 0 when no rule is set.
        /// </summary>
        protected override int GetAssignQty(string userId)
        {
            if (Rule == null)
                return 0;
            var invCountIds = InvCountIds;
            if (invCountIds.Count == 0) return 0;
            var assignQty = taskRepo.GetQueryableByQuery<inv_count_detail>(n => invCountIds.Contains(n.INVCOUNT_ID) && n.INVCOUNT_STATUS_SC == InvCountStatus.New && n.ASSIGN_BY == userId
                                          && n.TASK_ASSIGN_RULE_ID == Rule.TASK_ASSIGN_RULE_ID && n.TASK_ASSIGN_RULE_LINE_ID == Rule.LINE_ID)
                .Select(n => n.INVCOUNT_TASK_ID).GroupBy(n => n).Select(n => n).Count();
            return assignQty;
        }

        /// <summary>
        /// Unlike the counting methods, this is not limited to the current rule, so it returns the
        /// user's New tasks under any rule.
        /// </summary>
        public override List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null)
        {
            var invCountIds = InvCountIds;
            if (invCountIds.Count == 0) return new List<string> { };
            var queryModel = new QueryModel();
            if (additionalConditions != null)
            {
                // The extra conditions are rebuilt as new ConditionItem objects, so the query
                // model does not hold the caller's items.
                queryModel.Items = additionalConditions.Select(n => new ConditionItem
                {
                    Field = n.Field,
                    Method = n.Method,
                    OrGroup = n.OrGroup,
                    Value = n.Value
                }).ToList();
            }
            var data = taskRepo.GetQueryableByQuery<inv_count_detail>(n =>
                            invCountIds.Contains(n.INVCOUNT_ID) && n.INVCOUNT_STATUS_SC == InvCountStatus.New && n.ASSIGN_BY == userId)
                        .Where(queryModel)
                        .Select(n => n.INVCOUNT_TASK_ID).Distinct().ToList();

            return data;
        }

        /// <summary>
        /// The repository returns candidate tasks with the number of lines that matched the search.
        /// A task is kept only if that number equals the task's total detail rows. For example, a
        /// task with 5 details of which only 3 matched is dropped, so tasks are never assigned
        /// partly.
        /// </summary>
        protected override List<string> GetWaitAssignIds(TableKind tables, string sqlWhere, PageInfo pageInfo, string sqlHavingCondition)
        {
            repo.Init(tables);
            var tasks = repo.GetTaskIds(sqlWhere, pageInfo, sqlHavingCondition);
            if (tasks.Count > 0)
            {
                var invcountTaskIds = tasks.Select(n => n.TASK_ID).ToList();
                // Counts all detail rows per task with no status filter. The result is the full
                // size of each task, used for the comparison below.
                var invcountTaskCount = taskRepo.GetQueryableByQuery<inv_count_detail>(n => invcountTaskIds.Contains(n.INVCOUNT_TASK_ID))
                    .Select(n => n.INVCOUNT_TASK_ID).GroupBy(n => n)
                    .Select(n => new { INVCOUNT_TASK_ID = n.Key, DETAIL_COUNT = n.Count() })
                    .ToList().ToDictionary(n => n.INVCOUNT_TASK_ID, n => n.DETAIL_COUNT);
                //去掉明细组装特殊情况
                tasks.RemoveAll(n => invcountTaskCount[n.TASK_ID] != n.TASK_LINE_COUNT);
            }
            return tasks.Select(n => n.TASK_ID).ToList();
        }

        /// <summary>
        /// Updates every New detail row of the given tasks in one batch. Each row is stamped with
        /// the current rule and rule line, the assigned user, the assign time, and the login user
        /// as updater.
        /// </summary>
        protected override void SaveAssignUser(user_lisense_detail user, List<string> taskIds)
        {
            var queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem { Field = nameof(inv_count_detail.INVCOUNT_TASK_ID), Method = QueryMethod.In, Value = taskIds });
            queryModel.Items.Add(new ConditionItem { Field = nameof(inv_count_detail.INVCOUNT_STATUS_SC), Value = InvCountStatus.New });
            // Null when no login user is available, in which case UPDATED_BY is written as null.
            var loginName = UserContext.GetLoginUser()?.UserID;
            var userId = user.USER_ID;
            // The rule and user values are read into locals before the update expression is built,
            // so the expression holds plain values.
            var ruleId = Rule.TASK_ASSIGN_RULE_ID;
            var lineId = Rule.LINE_ID.Value;
            unitOfWork.BatchUpdate<inv_count_detail>(queryModel, n => new inv_count_detail
            {
                TASK_ASSIGN_RULE_ID = ruleId,
                TASK_ASSIGN_RULE_LINE_ID = lineId,
                ASSIGN_BY = userId,
                ASSIGN_DATE = DateTime.Now,
                UPDATED_BY = loginName,
                UPDATED_DATE = DateTime.Now
            });
        }
    }
}
