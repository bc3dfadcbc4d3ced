/*
 * Supplies wave pick tasks for one assignment rule line and writes assignments back. Init sets the
 * rule line and clears the per-user count cache. GetWaitAssignIds turns the rule's task, order,
 * location and constraint settings plus caller conditions into a SQL where clause and an optional
 * HAVING clause, then asks the repository for matching task ids. The assignment modes read each
 * user's load through GetAssignedQty. AssignUser batch-updates the chosen tasks to Assigned and
 * records their ids, so later searches on this instance leave them out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.WaveTemplate;
using System.Text;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    public partial class WavePickTaskDataPrivide : ITaskDataPrivide
    {
        /// <summary>
        /// Set by Init. GetWaitAssignIds throws while it is null, and GetAssignQty and AssignUser
        /// read its rule id and line id.
        /// </summary>
        private task_assign_rule_set_detail rule;
        private DynamicWavePickTaskRepository repo;
        private CrudRepositoryBase taskRepo;
        private UnitOfWorkWrap<scmwmsContext> unitOfWork;
        private IConstraintService constraintService;
        /// <summary>
        /// Both are rebuilt at the start of every GetWaitAssignIds call, so no clause carries over
        /// between searches.
        /// </summary>
        private StringBuilder sqlCondition;
        private string sqlHavingCondition;
        /// <summary>
        /// Counts keyed by USER_ID. Each Init replaces the dictionary, so the counts always belong
        /// to the current rule line.
        /// </summary>
        private Dictionary<string, int> userAssignedQty;
        /// <summary>
        /// Created once in the constructor and never cleared by Init. Ids assigned under earlier
        /// rule lines therefore stay excluded from searches for the life of this instance.
        /// </summary>
        private List<string> assignedTaskIds;

        public WavePickTaskDataPrivide(DynamicWavePickTaskRepository repo,
            CrudRepositoryBase taskRepo,
            UnitOfWorkWrap<scmwmsContext> unitOfWork,
            IConstraintService constraintService)
        {
            this.repo = repo;
            this.taskRepo = taskRepo;
            this.unitOfWork = unitOfWork;
            this.constraintService = constraintService;
            this.assignedTaskIds = new List<string>();
        }

        public void Init(task_assign_rule_set_detail rule)
        {
            this.rule = rule;
            this.userAssignedQty = new Dictionary<string, int>();
        }

        /// <summary>
        /// The first call for a user queries the database, and later calls return the stored
        /// number. AssignUser does not change this cache, so the value stays the count read at
        /// first lookup.
        /// </summary>
        public int GetAssignedQty(user_lisense_detail user)
        {
            if (!userAssignedQty.ContainsKey(user.USER_ID))
            {
                userAssignedQty[user.USER_ID] = GetAssignQty(user.USER_ID);
            }

            return userAssignedQty[user.USER_ID];
        }

        /// <summary>Loads the count of assigned tasks of each user under the current rule line (GetAssignQty) into the per-rule cache.</summary>
        public void LoadAssignedQty(List<user_lisense_detail> users)
        {
            // Without a rule line there is nothing to count, so the warm-up is skipped instead of
            // reading rule.
            if (rule == null)
            {
                return;
            }
            foreach (var user in users)
            {
                GetAssignedQty(user);
            }
        }

        /// <summary>The user's pick tasks still Assigned under the current rule line.</summary>
        private int GetAssignQty(string userId)
        {
            var ruleId = rule.TASK_ASSIGN_RULE_ID;
            var lineId = rule.LINE_ID;
            // Counts only tasks in Assigned status that carry this user as ASSIGN_BY and this rule
            // id and line id. Tasks assigned under another line do not add to the load.
            return taskRepo.GetQueryableByQuery<wave_pick_task>(n => n.TASK_STATUS == WaveTaskStatus.Assigned && n.ASSIGN_BY == userId
                && n.TASK_ASSIGN_RULE_ID == ruleId && n.TASK_ASSIGN_RULE_LINE_ID == lineId, false).Count();
        }

        public List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null)
        {
            // The query filters on Assigned status alone, so ids of every task in that status are
            // returned.
            var queryable = taskRepo.GetQueryableByQuery<wave_pick_task>(
                n => n.TASK_STATUS == WaveTaskStatus.Assigned, false);
            var ids = queryable.Select(n => n.TASK_ID).ToList();
            return ids;
        }

        /// <summary>
        /// 获取待指派的出库任务
        /// </summary>
        /// <returns></returns>
        public List<string> GetWaitAssignIds(List<ConditionItem> additionalConditions)
        {
            if (rule == null)
            {
                // Init must run first, because every condition below reads the rule line.
                throw new ArgumentNullException("请先Init初始化获取规则");
            }

            sqlCondition = new StringBuilder();
            sqlHavingCondition = null;

            TableKind tables = new TableKind();
            // Exclusions for already assigned ids are appended before the where clause is built,
            // so they join the same SQL.
            additionalConditions = AppendAssignedTaskIdsCondition(additionalConditions);
            // Fills sqlCondition and sqlHavingCondition and registers the referenced tables in
            // tables. repo.Init then receives those tables before the search.
            BuildSqlWhere(additionalConditions, tables);
            repo.Init(tables);
            // Paging is off, so every matching id comes back in one list.
            return repo.GetTaskIds(
                sqlCondition.ToString(),
                new PageInfo()
                {
                    IsPaging = false
                }
                , sqlHavingCondition);
        }

        private List<ConditionItem> AppendAssignedTaskIdsCondition(List<ConditionItem> additionalConditions)
        {
            // With nothing assigned yet, the caller's list is returned unchanged, which may be
            // null.
            if (this.assignedTaskIds.Count > 0)
            {
                // A new list is built so the caller's condition list is not modified.
                List<ConditionItem> newConditionItems = new List<ConditionItem>();
                if (additionalConditions != null)
                {
                    newConditionItems.AddRange(additionalConditions);
                }

                string field = "wave_pick_task".ToUpper() + ".TASK_ID";
                BatchProcess<string> batchProcess = new BatchProcess<string>(this.assignedTaskIds, 1000);

                // BatchProcess hands out the recorded ids in portions with size argument 1000.
                // Each portion becomes its own NOT IN condition on WAVE_PICK_TASK.TASK_ID until
                // IsProcessEnd.
                while (!batchProcess.IsProcessEnd)
                {
                    newConditionItems.Add(new ConditionItem
                    {
                        Field = field,
                        Method = QueryMethod.NotIn,
                        Value = batchProcess.GetProcessData()
                    });
                }

                additionalConditions = newConditionItems;
            }

            return additionalConditions;
        }

        private void BuildSqlWhere(List<ConditionItem> additionalConditions, TableKind tables)
        {
            // Rule conditions come first and caller conditions follow. GetSqlWhere turns the whole
            // list into one where string.
            List<ConditionItem> conditions = BuildConditions();
            if (additionalConditions != null)
            {
                conditions.AddRange(additionalConditions);
            }

            SearchParameters searchParameters = new SearchParameters();
            searchParameters.QueryModel = new QueryModel
            {
                Items = conditions
            };
            string condition = searchParameters.GetSqlWhere();
            AppendWhere(condition);

            foreach (var condi in conditions)
            {
                // The text before the first dot of each field names a table. For example,
                // CUSTOMER.CUSTOMER_TYPE_PSC registers CUSTOMER, and constraint fields register
                // their own tables.
                tables.AddTable(condi.Field.Split('.')[0]);
            }

            var havingConditions = BuildHavingConditions(tables);
            // BuildHavingConditions yields at most one item, so this is either an empty string or
            // the TASK_LINE_COUNT clause.
            this.sqlHavingCondition = string.Join(" AND ", havingConditions.Select(n => n.SQL));
        }

        /// <summary>
        /// 完整条件包含规则和关联约束
        /// </summary>
        /// <returns></returns>
        private List<ConditionItem> BuildConditions()
        {
            // Each builder appends to the same list and returns it. The order fixes the order of
            // the where terms: task, order, location, then constraints.
            List<ConditionItem> conditions = new List<ConditionItem>();
            conditions = BuildTaskConditions(conditions);
            conditions = BuildOrderConditions(conditions);
            conditions = BuildLocationConditions(conditions);
            conditions = BuildConstraintsConditions(conditions);
            return conditions;
        }

        /// <summary>
        /// 构建
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        private List<ConditionItem> BuildTaskConditions(List<ConditionItem> conditions)
        {
            string tableName = "wave_pick_task".ToUpper();
            // Only tasks still in Provide status are candidates. AssignUser moves tasks to
            // Assigned, which drops them from later searches.
            conditions.Add(new ConditionItem()
            {
                Field = tableName + ".TASK_STATUS",
                Value = WaveTaskStatus.Provide
            });

            // An empty or null setting adds no filter. A comma-separated value becomes an IN list,
            // for example "A,B" becomes ["A","B"].
            if (!string.IsNullOrEmpty(rule.PICK_TASK_TYPE_SC))
            {
                conditions.Add(new ConditionItem()
                {
                    Field = tableName + ".PICK_TASK_TYPE",
                    Method = QueryMethod.In,
                    Value = rule.PICK_TASK_TYPE_SC.Split(',')
                });
            }

            return conditions;
        }

        private List<ConditionItem> BuildOrderConditions(List<ConditionItem> conditions)
        {
            // Order type filters the SHIPPING_ORDER table, while customer type is written against
            // the CUSTOMER table.
            string tableName = "shipping_order".ToUpper();

            if (!string.IsNullOrEmpty(rule.ORDER_TYPE_SC))
            {
                conditions.Add(new ConditionItem()
                {
                    Field = tableName + ".ORDER_TYPE_SC",
                    Method = QueryMethod.In,
                    Value = rule.ORDER_TYPE_SC.Split(',')
                });
            }

            if (!string.IsNullOrEmpty(rule.CUSTOMER_TYPE_PSC))
            {
                conditions.Add(new ConditionItem()
                {
                    Field = "CUSTOMER.CUSTOMER_TYPE_PSC",
                    Method = QueryMethod.In,
                    Value = rule.CUSTOMER_TYPE_PSC.Split(',')
                });
            }

            return conditions;
        }

        private List<ConditionItem> BuildLocationConditions(List<ConditionItem> conditions)
        {
            string tableName = "location".ToUpper();

            if (!string.IsNullOrEmpty(rule.LOC_USAGE))
            {
                conditions.Add(new ConditionItem()
                {
                    Field = tableName + ".LOC_USAGE_SC",
                    Method = QueryMethod.In,
                    Value = rule.LOC_USAGE.Split(',')
                });
            }

            if (!string.IsNullOrEmpty(rule.EXECUTE_ZONE))
            {
                conditions.Add(new ConditionItem()
                {
                    Field = tableName + ".ZONE_ID",
                    Method = QueryMethod.In,
                    Value = rule.EXECUTE_ZONE.Split(',')
                });
            }

            if (!string.IsNullOrEmpty(rule.EXECUTE_AREA))
            {
                // Area ids are matched on V_AREA_DETAIL_DISTINCT rather than LOCATION. The
                // reassignment is safe because this is the last use of tableName.
                tableName = "v_area_detail_distinct".ToUpper();
                conditions.Add(new ConditionItem()
                {
                    Field = tableName + ".AREA_ID",
                    Method = QueryMethod.In,
                    Value = rule.EXECUTE_AREA.Split(',')
                });
            }


            return conditions;
        }

        /// <summary>
        /// 构建约束
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        private List<ConditionItem> BuildConstraintsConditions(List<ConditionItem> conditions)
        {
            if (!string.IsNullOrEmpty(rule.ORDER_CONSTRAINT_ID))
            {
                // Each constraint id is loaded through constraintService and converted into search
                // items. The field names of those items decide which further tables are registered
                // and joined.
                var orderConditions = constraintService.GetDetailsById(rule.ORDER_CONSTRAINT_ID)
                    .ToRuleSetValue(true).ToSearchQuery();
                conditions.AddRange(orderConditions.Items);
            }

            if (!string.IsNullOrEmpty(rule.SKU_CONSTRAINT_ID))
            {
                var skuConditions = constraintService.GetDetailsById(rule.SKU_CONSTRAINT_ID)
                    .ToRuleSetValue(true).ToSearchQuery();
                conditions.AddRange(skuConditions.Items);
            }

            if (!string.IsNullOrEmpty(rule.LOC_CONSTRAINT_ID))
            {
                var locationConditions = constraintService.GetDetailsById(rule.LOC_CONSTRAINT_ID)
                    .ToRuleSetValue(true).ToSearchQuery();
                conditions.AddRange(locationConditions.Items);
            }

            return conditions;
        }

        public List<HavingConditionItem> BuildHavingConditions(TableKind tables)
        {
            List<HavingConditionItem> conditions = new List<HavingConditionItem>();
            // When any order, customer, SKU, location or location-area table is listed, the clause
            // keeps a task only when its count of result rows equals its TASK_LINE_COUNT. A task
            // with a different row count is dropped.
            if (tables.OrderTables.Count > 0 || tables.CustomerTables.Count > 0 || tables.SkuTables.Count > 0
                || tables.LocationTables.Count > 0 || tables.LocationAreaTables.Count > 0)
            {
                conditions.Add(BuildHavingTaskLineCountConditions());
            }

            return conditions;
        }

        private HavingConditionItem BuildHavingTaskLineCountConditions()
        {
            return new HavingConditionItem()
            {
                TableName = "WAVE_PICK_TASK",
                SQL = " WAVE_PICK_TASK.TASK_LINE_COUNT = COUNT(1) "
            };
        }

        private void AppendWhere(string condition)
        {
            sqlCondition.Append(condition);
        }

        public void AssignUser(user_lisense_detail user, string taskId)
        {
            AssignUser(user, new List<string>() { taskId });
        }

        public void AssignUser(user_lisense_detail user, List<string> taskIds)
        {
            // An empty list returns before any id is recorded or any update runs.
            if (taskIds.Count == 0)
            {
                return;
            }

            // Ids are recorded before the update, so later GetWaitAssignIds calls on this instance
            // exclude them.
            assignedTaskIds.AddRange(taskIds);

            QueryModel queryModel = new QueryModel();
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "TASK_ID",
                Method = QueryMethod.In,
                Value = taskIds
            });
            // The update also requires Provide status, so a task already moved out of Provide
            // keeps its current values.
            queryModel.Items.Add(new ConditionItem()
            {
                Field = "TASK_STATUS",
                Value = WaveTaskStatus.Provide
            });

            string assignStatus = WaveTaskStatus.Assigned;
            // With no login user, UPDATED_BY is written as null.
            string loginUserId = UserContext.GetLoginUser()?.UserID;
            var userId = user.USER_ID;
            // If no user is found for the id, ASSIGN_BY_NAME is written as null.
            var userName = CommonMethod.GetUsers(new List<string>(){userId}, 1).FirstOrDefault()?.UserName;
            var ruleId = this.rule.TASK_ASSIGN_RULE_ID;
            // The rule line must have a LINE_ID, since .Value on a null throws
            // InvalidOperationException.
            var lineId = this.rule.LINE_ID.Value;
            // Every matching row gets the same status, rule id, line id, assignee and timestamps
            // in one batch update.
            unitOfWork.BatchUpdate<wave_pick_task>(queryModel, n => new wave_pick_task()
            {
                TASK_STATUS = assignStatus,
                TASK_ASSIGN_RULE_ID = ruleId,
                TASK_ASSIGN_RULE_LINE_ID = lineId,
                ASSIGN_BY = userId,
                ASSIGN_BY_NAME = userName,
                ASSIGN_DATE = DateTime.Now,
                UPDATED_BY = loginUserId,
                UPDATED_DATE = DateTime.Now
            });
        }
    }
}
