/*
 * Base for task providers that find tasks waiting to be assigned under one assignment rule detail
 * and record which user gets them. Init sets the rule. GetWaitAssignIds then turns the rule's
 * order, customer, location and constraint settings, plus the caller's conditions, into an SQL
 * where string, a having string and a set of referenced table names, and passes them to the
 * subclass query with paging off. Subclasses supply the task field name, the task conditions, the
 * assigned-count lookups, the query and the saving of assignments. Task ids passed to AssignUser
 * are kept for the life of the instance and excluded from every later GetWaitAssignIds call.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Repository;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound.WaveTemplate;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SCM.WMS7.Service.Common.TaskAssign.Privide
{
    public abstract class TaskDataPrivideBase : ITaskDataPrivide
    {
        /// <summary>
        /// Set only by Init; GetWaitAssignIds throws until it is set, and LoadAssignedQty does
        /// nothing while it is null.
        /// </summary>
        private task_assign_rule_set_detail rule;

        protected CrudRepositoryBase taskRepo;

        protected UnitOfWorkWrap<scmwmsContext> unitOfWork;

        private IConstraintService constraintService;

        /// <summary>
        /// Rebuilt on each GetWaitAssignIds call and filled through AppendWhere, so it holds only
        /// the latest query's where text.
        /// </summary>
        StringBuilder sqlCondition;
        /// <summary>
        /// Reset to null on each GetWaitAssignIds call, then set to the having items joined with
        /// AND.
        /// </summary>
        string sqlHavingCondition;
        protected task_assign_rule_set_detail Rule
        {
            get
            {
                return rule;
            }
        }

        public TaskDataPrivideBase(CrudRepositoryBase taskRepo, UnitOfWorkWrap<scmwmsContext> unitOfWork,IConstraintService constraintService)
        {
            this.taskRepo = taskRepo;
            this.unitOfWork = unitOfWork;
            this.constraintService = constraintService;
            // Created only here and never cleared, so ids assigned under an earlier rule stay
            // excluded after a later Init.
            assignedTaskIds = new List<string>();
        }

        /// <summary>
        /// Maps USER_ID to the number of tasks already assigned; Init replaces it with an empty
        /// dictionary, and GetAssignedQty fills it lazily.
        /// </summary>
        Dictionary<string, int> userAssignedQty;

        List<string> assignedTaskIds;
        public void Init(task_assign_rule_set_detail rule)
        {
            this.rule = rule;
            userAssignedQty = new Dictionary<string, int>();
        }

        /// <summary>
        /// Call after Init: it keeps whatever the subclass returns and gives each listed user
        /// without an entry a count of 0.
        /// </summary>
        public void LoadAssignedQty(List<user_lisense_detail> users)
        {
            if (rule == null)
                return;
            userAssignedQty = GetAssignedTasks(users);
            // The loop is skipped when the result already has at least as many entries as there
            // are users; a user still missing is filled later by GetAssignedQty.
            if (userAssignedQty.Count < users.Count)
            {
                foreach (var user in users)
                {
                    if (!userAssignedQty.ContainsKey(user.USER_ID))
                    {
                        userAssignedQty.Add(user.USER_ID, 0);
                    }
                }
            }
        }
        /// <summary>
        /// 查询用户已分配的任务
        /// </summary>
        /// <param name="users">用户列表</param>
        /// <returns>用户ID/已分配数量</returns>
        protected abstract Dictionary<string, int> GetAssignedTasks(List<user_lisense_detail> users);


        /// <summary>
        /// Looks the user up once through GetAssignQty, then serves later calls from the cache
        /// until the next Init or LoadAssignedQty.
        /// </summary>
        public int GetAssignedQty(user_lisense_detail user)
        {
            if (!userAssignedQty.ContainsKey(user.USER_ID))
            {
                userAssignedQty[user.USER_ID] = GetAssignQty(user.USER_ID);
            }
            return userAssignedQty[user.USER_ID];
        }

        protected abstract int GetAssignQty(string userId);
        
        /// <summary>
        /// 获取任务字段名称
        /// </summary>
        /// <returns></returns>
        protected abstract string GetTaskFiled();
        public abstract List<string> GetAllAssignedTaskIds(string userId, List<ConditionItem> additionalConditions = null);

        protected abstract List<string> GetWaitAssignIds(TableKind tables, string sqlWhere,PageInfo pageInfo, string sqlHavingCondition);

        protected abstract void SaveAssignUser(user_lisense_detail user, List<string> taskIds);
        /// <summary>
        /// 获取任务数据
        /// </summary>
        /// <returns></returns>
        public List<string> GetWaitAssignIds(List<ConditionItem> additionalConditions)
        {
            if (rule == null)
            {
                throw new ArgumentNullException("请先Init初始化获取规则");
            }

            // Both query parts are reset here because the same instance is reused across calls.
            sqlCondition = new StringBuilder();
            sqlHavingCondition = null;
            TableKind tables = new TableKind();
            // The exclusion of already assigned ids is added before BuildSqlWhere, so it ends up
            // in the same where string as the rule conditions.
            additionalConditions = AppendAssignedTaskIdsCondition(additionalConditions);
            BuildSqlWhere(additionalConditions, tables);
            return GetWaitAssignIds(tables, sqlCondition.ToString(), new PageInfo
            {
                IsPaging = false
            },sqlHavingCondition);
        }

        List<ConditionItem> AppendAssignedTaskIdsCondition(List<ConditionItem> additionalConditions)
        {
            // If nothing has been assigned yet, only the caller's conditions come back, with the
            // prefix.
            if (assignedTaskIds.Count > 0)
            {
                List<ConditionItem> conditions = new List<ConditionItem>();
                if (additionalConditions != null)
                {
                    // The caller's conditions go in first; the exclusion conditions follow them.
                    conditions.AddRange(additionalConditions.AppendPrefix());
                }
                var field = GetTaskFiled();
                // The assigned ids are split by BatchProcess with 1000 as its batch size argument,
                // and each batch becomes its own NotInStringCollection condition on the subclass's
                // task field.
                BatchProcess<string> batch = new BatchProcess<string>(assignedTaskIds, 1000);
                while (!batch.IsProcessEnd)
                {
                    conditions.Add(new ConditionItem
                    {
                        Field = field,
                        Method = QueryMethod.NotInStringCollection,
                        Value = batch.GetProcessData()
                    });
                }
                additionalConditions = conditions;
            }
            else if (additionalConditions != null)
            {
                additionalConditions = new List<ConditionItem>(additionalConditions.AppendPrefix());
            }
            return additionalConditions;
        }
        /// <summary>
        /// 根据分配规则拼接sql where条件
        /// </summary>
        /// <param name="additionalConditions"></param>
        private void BuildSqlWhere(List<ConditionItem> additionalConditions,TableKind tables)
        {
            // Rule-derived conditions come first and the caller's conditions after them, all in
            // one QueryModel.
            var conditions = BuildConditions();
            if (additionalConditions != null)
            {
                conditions.AddRange(additionalConditions);
            }

            var queryParams = new SearchParameters()
            {
                QueryModel = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel
                {
                    Items = conditions
                }
            };

            // This local string shadows the sqlCondition field; AppendWhere copies it into the
            // field's StringBuilder.
            var sqlCondition = queryParams.GetSqlWhere();
            AppendWhere(sqlCondition);
            
            foreach (var item in conditions)
            {
                // Each field is expected in TABLE.COLUMN form; for example "LOCATION.ZONE_ID" adds
                // "LOCATION", so the subclass gets every table named by any condition.
                tables.AddTable(item.Field.Split('.')[0]);
            }
            // Built after the tables are collected, so an override can choose having items by the
            // tables in use.
            var havingconditions = BuildHavingConditions(tables);
            // With no having items this is an empty string; two items give "x AND y".
            sqlHavingCondition = string.Join(" AND ", havingconditions.Select(n => n.SQL));
        }

        /// <summary>
        /// 根据配置生成查询条件
        /// </summary>
        /// <returns></returns>
        private List<ConditionItem> BuildConditions()
        {
            // The groups are added in order: task, then order/customer, then location, then
            // constraints. Each helper appends to the same list and returns it.
            List<ConditionItem> conditions=new List<ConditionItem>();
            conditions = BuildTaskConditions(conditions);
            conditions = BuildOrderConditions(conditions);
            conditions = BuildLocationConditions(conditions);
            conditions = BuildConstraintsConditions(conditions);
            return conditions;
        }
        /// <summary>
        /// 任务查询条件
        /// </summary>
        /// <param name="conditions"></param>
        /// <returns></returns>
        protected abstract List<ConditionItem> BuildTaskConditions(List<ConditionItem> conditions);

        /// <summary>
        /// 从表头SQL结果
        /// </summary>
        /// <param name="tables"></param>
        /// <returns></returns>
        protected virtual List<HavingConditionItem> BuildHavingConditions(TableKind tables)
        {
            return new List<HavingConditionItem>();
        }
        /// <summary>
        /// Each set rule field is a comma-separated list; for example ORDER_TYPE_SC "A,B" gives an
        /// InStringCollection on SHIPPING_ORDER.ORDER_TYPE_SC with values "A" and "B". An empty or
        /// null field adds no condition.
        /// </summary>
        private List<ConditionItem> BuildOrderConditions(List<ConditionItem> conditions)
        {
            string tbl = "shipping_order".ToUpper();
            if (!string.IsNullOrEmpty(rule.ORDER_TYPE_SC))
            {
                conditions.Add(new ConditionItem
                {
                    Field = tbl + ".ORDER_TYPE_SC",
                    Method = QueryMethod.InStringCollection,
                    Value = rule.ORDER_TYPE_SC.Split(',')
                });
            }

            if (!string.IsNullOrEmpty(rule.CUSTOMER_TYPE_PSC))
            {
                conditions.Add(new ConditionItem
                {
                    Field = "CUSTOMER.CUSTOMER_TYPE_PSC",
                    Method = QueryMethod.InStringCollection,
                    Value = rule.CUSTOMER_TYPE_PSC.Split(',')
                });
            }
            return conditions;
        }
        private List<ConditionItem> BuildLocationConditions(List<ConditionItem> conditions)
        {
            // Table names are upper-cased so they match the TABLE.COLUMN prefixes collected in
            // BuildSqlWhere.
            string tbl = "location".ToUpper();
            if (!string.IsNullOrEmpty(rule.LOC_USAGE))
            {
                conditions.Add(new ConditionItem
                {
                    Field = tbl + ".LOC_USAGE_SC",
                    Method = QueryMethod.InStringCollection,
                    Value = rule.LOC_USAGE.Split(',')
                });
            }
            if (!string.IsNullOrEmpty(rule.EXECUTE_ZONE))
            {
                conditions.Add(new ConditionItem
                {
                    Field = tbl + ".ZONE_ID",
                    Method = QueryMethod.InStringCollection,
                    Value = rule.EXECUTE_ZONE.Split(',')
                });
            }
            if (!string.IsNullOrEmpty(rule.EXECUTE_AREA))
            {
                // The area filter is on V_AREA_DETAIL_DISTINCT rather than LOCATION, so that table
                // name is the one recorded in TableKind.
                tbl = "v_area_detail_distinct".ToUpper();
                conditions.Add(new ConditionItem
                {
                    Field = tbl + ".AREA_ID",
                    Method = QueryMethod.InStringCollection,
                    Value = rule.EXECUTE_AREA.Split(',')
                });
            }
            return conditions;
        }
        /// <summary>
        /// Each of the three constraint ids that is set loads its details through the constraint
        /// service and adds the resulting search items to the conditions.
        /// </summary>
        private List<ConditionItem> BuildConstraintsConditions(List<ConditionItem> conditions)
        {
            if (!string.IsNullOrEmpty(rule.ORDER_CONSTRAINT_ID))
            {
                conditions.AddRange(constraintService
                .GetDetailsById(rule.ORDER_CONSTRAINT_ID)
                .ToRuleSetValue(true)
                .ToSearchQuery().Items);
            }
            if (!string.IsNullOrEmpty(rule.SKU_CONSTRAINT_ID))
            {
                conditions.AddRange(constraintService
                .GetDetailsById(rule.SKU_CONSTRAINT_ID)
                .ToRuleSetValue(true)
                .ToSearchQuery().Items);
            }
            if (!string.IsNullOrEmpty(rule.LOC_CONSTRAINT_ID))
            {
                conditions.AddRange(constraintService
                .GetDetailsById(rule.LOC_CONSTRAINT_ID)
                .ToRuleSetValue(true)
                .ToSearchQuery().Items);
            }
            return conditions;
        }
        private void AppendWhere(string condition)
        {
            sqlCondition.Append(condition);
        }

        /// <summary>
        /// Wraps the single id in a list so both overloads share one path.
        /// </summary>
        public void AssignUser(user_lisense_detail user, string taskId)
        {
            AssignUser(user, new List<string>() { taskId });
        }
        public void AssignUser(user_lisense_detail user, List<string> taskIds)
        {
            // An empty list returns at once, so nothing is recorded and SaveAssignUser is not
            // called.
            if (taskIds.Count == 0) return;
            // The ids are recorded before SaveAssignUser runs, so they stay in the list even if
            // saving throws.
            assignedTaskIds.AddRange(taskIds);
            SaveAssignUser(user, taskIds);
        }
    }
}
