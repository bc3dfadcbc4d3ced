/*
 * Shared flow for picking the next device interaction task in a passage under one task dispatch
 * rule line. Init stores the passage and the rule line. GetHighestPriorityTask looks up that line,
 * builds conditions from its constraints, filters the candidate tasks, sorts them by the line's
 * sort rows and takes the first. BuildConditions, Filter, Sort and GetTask are virtual and run in
 * that order, so a subclass can keep state from one step for the next.
 */
using Quantum.FrameWorkCore.Dapper;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DeviceInteractiveTask.Dispatcher.Automate.SequentialStrategy
{
    /// <summary>
    /// 顺序策略基类
    /// </summary>
    public abstract class SequentialStrategyBase : ISequentialStrategy
    {
        #region Members

        /// <summary>
        /// Set by Init. It selects the rule detail and its sort rows, so Init must run before
        /// GetHighestPriorityTask.
        /// </summary>
        private decimal ruleLineId;
        /// <summary>
        /// 巷道
        /// </summary>
        protected decimal passageId;

        /// <summary>
        /// 任务派发规则基础数据
        /// </summary>
        private ITaskDispatchRuleRelatedData relatedData;

        /// <summary>
        /// 约束
        /// </summary>
        private IConstraintService constraintService;

        #endregion

        #region Initialize
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="relatedData"></param>
        /// <param name="constraintService"></param>
        protected SequentialStrategyBase(ITaskDispatchRuleRelatedData relatedData, IConstraintService constraintService)
        {
            this.relatedData = relatedData;
            this.constraintService = constraintService;
        }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="passageId">巷道Id</param>
        /// <param name="ruleLineId">明细Id</param>
        public void Init(decimal passageId, decimal ruleLineId)
        {
            // Both values last until the next Init, so one instance serves one passage and one
            // line at a time.
            this.passageId = passageId;
            this.ruleLineId = ruleLineId;
        }

        #endregion

        #region Methods

        /// <summary>
        /// 获得一个优先级最高的任务
        /// </summary>
        /// <param name="tasks">任务</param>
        /// <returns>设备交互任务</returns>
        public device_interactive_task GetHighestPriorityTask(List<device_interactive_task> tasks)
        {
            task_dispatch_rule_detail detail = relatedData.GetDetail(ruleLineId);
            // A line missing from the related data gives no task rather than an error.
            if (detail == null) return null;

            // BuildConditions runs first, then Filter, then Sort; overrides depend on this order.
            tasks = Sort(Filter(tasks, BuildConditions(detail.CONSTRAINTS_ID)));

            return GetTask(tasks);
        }

        /// <summary>
        /// 获取task
        /// </summary>
        /// <param name="tasks"></param>
        /// <returns></returns>
        protected virtual device_interactive_task GetTask(List<device_interactive_task> tasks)
        {
            return tasks.FirstOrDefault();
        }

        /// <summary>
        /// 筛选
        /// </summary>
        /// <param name="tasks">任务</param>
        /// <param name="conditions">筛选条件</param>
        /// <returns>设备交互任务</returns>
        protected virtual List<device_interactive_task> Filter(List<device_interactive_task> tasks, QueryModel conditions)
        {
            // An empty QueryModel (no constraints id) returns the same list unfiltered. Otherwise
            // the conditions are applied in memory and a new list is built.
            if (conditions.Items.Count > 0)
            {
                return tasks.AsQueryable().Where(conditions).ToList();
            }

            return tasks;
        }

        /// <summary>
        /// 创建查询条件
        /// </summary>
        /// <param name="constraintsId">约束Id</param>
        /// <returns>查询条件</returns>
        protected virtual QueryModel BuildConditions(string constraintsId)
        {
            if (!string.IsNullOrEmpty(constraintsId))
            {
                return constraintService.GetDetailsById(constraintsId).ToRuleSetValue().ToSearchQuery();
            }
            else
            {
                return new QueryModel();
            }
        }

        /// <summary>
        /// 排序
        /// </summary>
        /// <param name="tasks">任务</param>
        /// <returns>设备交互任务</returns>
        protected virtual List<device_interactive_task> Sort(List<device_interactive_task> tasks)
        {
            // An empty list is returned at once, without reading the sort rows.
            if (tasks.Count == 0) return tasks;

            var sorts = GetPageSorts();

            return CommonMethod.OrderByType(tasks, sorts);
        }

        /// <summary>
        /// 获取规则明细排序条件
        /// </summary>
        /// <returns>任务派发规则排序明细</returns>
        private List<PageInfo> GetPageSorts()
        {
            var sorts = relatedData.GetDetailSorts(ruleLineId);
            // When the line has no sort rows, a single row sorting CREATED_DATE ascending is
            // added, so the oldest task comes first.
            if (sorts.Count == 0) sorts.Add(BuildDefaultSort());

            // Each row's FIELD and SORT_SC columns become the sort field and direction.
            return sorts.ToPageSorts("FIELD", "SORT_SC");
        }

        /// <summary>
        /// 创建默认排序条件
        /// </summary>
        /// <returns>任务派发规则排序明细</returns>
        private task_dispatch_rule_detail_sort BuildDefaultSort()
        {
            return new task_dispatch_rule_detail_sort()
            {
                LINE_ID = ruleLineId,
                FIELD = "CREATED_DATE",
                SORT_SC = "ASC"
            };
        }
        #endregion
    }
}
