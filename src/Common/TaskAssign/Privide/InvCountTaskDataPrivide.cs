/*
 * Supplies inventory count tasks to the task assignment flow. Count headers that are in Task mode
 * and not yet recounted, part confirmed, confirmed or closed are loaded once and cached, and their
 * ids then narrow every task query. BuildTaskConditions adds those ids and the detail conditions
 * for new count lines that carry a task id. GetAllAssignedTaskIds and SaveAssignUser query and
 * update inv_count_detail rows directly by task id. Several detail rows can carry one task id, so
 * task ids are made distinct and updates hit every matching row.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    public class InvCountTaskDataPrivide : TaskDataPrivideBase
    {
        private DynamicInvCountTaskRepository repo;
        public InvCountTaskDataPrivide(DynamicInvCountTaskRepository repo,
            CrudRepositoryBase taskRepo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            IConstraintService constraintService) : base(taskRepo, unitOfWork, constraintService)
        {
            this.repo = repo;
        }
        private List<string> invcountIds;
        /// <summary>
        /// Lazily loaded count ids. The first read runs the header query, and later reads reuse the
        /// list for the life of this provider, so header status changes made after that are not
        /// seen.
        /// </summary>
        private List<string> InvCountIds
        {
            get
            {
                if (invcountIds == null)
                {
                    QueryModel search = new QueryModel();
                    // A null table name leaves fields unqualified, since this query runs on
                    // inv_count alone.
                    BuildInvCountConditions(search.Items, null);
                    invcountIds = taskRepo
                        .GetQueryableByQuery<inv_count>()
                        .Where(search, "")
                        .Select(n => n.INVCOUNT_ID).ToList();
                }
                return invcountIds;
            }
        }

        protected override List<ConditionItem> BuildTaskConditions(List<ConditionItem> conditions)
        {
            BuildInvCountIdConditions(conditions);
            BuildInvCountDetailConditions(conditions);
            return conditions;
        }
        /// <summary>
        /// 构建盘点id的条件
        /// </summary>
        private void BuildInvCountIdConditions(List<ConditionItem> conditions)
        {
            // Qualifies the field as "INV_COUNT.INVCOUNT_ID"; an empty cached id list yields an In
            // over an empty array.
            string tableName = nameof(inv_count).ToUpper();
            conditions.Add(new ConditionItem
            {
                Field = $"{tableName}.INVCOUNT_ID",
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
            string tableName = nameof(inv_count_detail).ToUpper();
            conditions.Add(new ConditionItem()
            {
                Field = $"{tableName}.{nameof(inv_count_detail.INVCOUNT_STATUS_SC)}",
                Value = InvCountStatus.New
            });
            // These two ASSIGN_BY items share OrGroup "ASSIGN_BY". One carries no Value and the
            // other an empty string, so both unassigned forms sit in one group.
            conditions.Add(new ConditionItem()
            {
                Field = $"{tableName}.{nameof(inv_count_detail.ASSIGN_BY)}",
                OrGroup = "ASSIGN_BY"
            });
            conditions.Add(new ConditionItem()
            {
                Field = $"{tableName}.{nameof(inv_count_detail.ASSIGN_BY)}",
                Value = string.Empty,
                OrGroup = "ASSIGN_BY"
            });
            // ASSIGN_DATE is given with no Value, like the first ASSIGN_BY item.
            conditions.Add(new ConditionItem()
            {
                Field = $"{tableName}.{nameof(inv_count_detail.ASSIGN_DATE)}"
            });
            //任务号不为空的
            conditions.Add(new ConditionItem()
            {
                Field = $"{tableName}.{nameof(inv_count_detail.INVCOUNT_TASK_ID)}",
                Method = QueryMethod.NotEqual,
                Value = string.Empty
            });
        }

        protected override string GetTaskFiled()
        {
            // Yields "INV_COUNT_DETAIL.INVCOUNT_TASK_ID", the task id column in its
            // table-qualified form.
            return $"{ nameof(inv_count_detail).ToUpper() }.{ nameof(inv_count_detail.INVCOUNT_TASK_ID)}";
        }
        public override List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null)
        {
            var intcountIds = InvCountIds;
            // With no open Task-mode counts there is nothing to search, so the database query is
            // skipped.
            if (intcountIds.Count == 0)
            {
                return new List<string>();
            }

            QueryModel search = new QueryModel();
            if (additionalConditions != null)
            {
                // Each caller condition is copied into a new ConditionItem, so the query holds its
                // own items rather than the caller's instances.
                search.Items = additionalConditions.Select(n => new ConditionItem
                {
                    Field = n.Field,
                    Method = n.Method,
                    OrGroup = n.OrGroup,
                    Value = n.Value,
                }).ToList();
            }

            // Only New detail rows of the cached counts that are held by this user count as
            // assigned. Distinct folds the rows sharing one task id into a single id.
            return taskRepo.GetQueryableByQuery<inv_count_detail>(n => intcountIds.Contains(n.INVCOUNT_ID) 
            && n.INVCOUNT_STATUS_SC == InvCountStatus.New && n.ASSIGN_BY == userId)
                           .Where(search)
                           .Select(n => n.INVCOUNT_TASK_ID)
                           .Distinct()
                           .ToList();
        }

        protected override void SaveAssignUser(user_lisense_detail user, List<string> taskIds)
        {
            // Fields here are unqualified because the batch update runs on inv_count_detail alone.
            // Only New rows are rewritten, so rows already past New keep their old assignment.
            QueryModel search = new QueryModel();
            search.Items.Add(new ConditionItem()
            {
                Field = nameof(inv_count_detail.INVCOUNT_TASK_ID),
                Method = QueryMethod.In,
                Value = taskIds
            });
            search.Items.Add(new ConditionItem()
            {
                Field = nameof(inv_count_detail.INVCOUNT_STATUS_SC),
                Value = InvCountStatus.New
            });

            // This is null when no user is logged in, which leaves UPDATED_BY null.
            var loginUserId = UserContext.GetLoginUser()?.UserID;

            var userId = user.USER_ID;

            var ruleId = this.Rule.TASK_ASSIGN_RULE_ID;
            // LINE_ID must have a value, since .Value on an empty nullable throws
            // InvalidOperationException.
            var lineId = this.Rule.LINE_ID.Value;

            unitOfWork.BatchUpdate<inv_count_detail>(search, n => new inv_count_detail()
            {
                TASK_ASSIGN_RULE_ID = ruleId,
                TASK_ASSIGN_RULE_LINE_ID = lineId,

                ASSIGN_BY = userId,
                ASSIGN_DATE = System.DateTime.Now,

                UPDATED_BY = loginUserId,
                UPDATED_DATE = System.DateTime.Now,
            });
        }
    }
}
