/*
 * Builds the workbench assignment strategy for one rule detail line and runs it over equipment.
 * Init must supply the rule line, task data provider and workbench service before Calculator.
 * Calculator resolves the max-task-count strategy and the line's task assignment mode from the
 * work context, sets them up with the group tasks, and returns the strategy's results for the
 * given equipment.
 */
using Quantum.Framework;
using SCM.Common.DTO.Result;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.StrategyFacade
{
    public partial class StrategyFacade : IStrategyFacade
    {
        IWmsWorkContext workContext { get; set; }
        public StrategyFacade(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        workstation_assignment_rule_detail ruleDetail;
        TaskDataProvider.ITaskDataProvider taskDataProvider;
        IWorkbenchService service;
        public void Init(workstation_assignment_rule_detail ruleDetail, TaskDataProvider.ITaskDataProvider taskDataProvider, IWorkbenchService service)
        {
            this.ruleDetail = ruleDetail;
            this.taskDataProvider = taskDataProvider;
            this.service = service;
        }
        /// <summary>
        /// The group tasks shape the assignment mode; the strategy then distributes them over equs.
        /// </summary>
        public List<AssignWorkbenchResult> Calculator(List<equipment_management> equs, List<DimensionGroupTask> groupTasks)
        {
            var mode = GetStrategy(groupTasks);
            return mode.Calculator(equs);
        }

        /// <summary>
        /// The assignment strategy of the rule line: the equipment max-task-count strategy (the only one there is, registered by type)
        /// over the line's task assignment mode for the group tasks, with the line's task data provider.
        /// </summary>
        Strategy.IStrategy GetStrategy(List<DimensionGroupTask> groupTasks)
        {
            var strategy = workContext.Resolve<Strategy.EquMaxTaskCountStrategy>();
            strategy.Init(CreateTaskMode(groupTasks), ruleDetail);
            strategy.SetDataProvider(taskDataProvider);
            return strategy;
        }

        TaskAssignMode.ITaskAssignMode CreateTaskMode(List<DimensionGroupTask> groupTasks)
        {
            WorkBenchTaskAssignmentWay assignWay = ruleDetail.TASK_ASSIGNMENT_WAY.ToEnum<WorkBenchTaskAssignmentWay>().Value;
            // Similarity assignment is accepted only with the order task dimension. Any other
            // dimension throws NotImplementedException naming the rule.
            if (assignWay == WorkBenchTaskAssignmentWay.相似度)
            {
                if (ruleDetail.TASK_DIMENSION.ToEnum<WorkBenchTaskDimension>().Value != WorkBenchTaskDimension.Order)
                {
                    throw new NotImplementedException($"规则{ruleDetail.WS_ASSIGNMENT_RULE_ID}{assignWay.GetDescription()}只支持{WorkBenchTaskDimension.Order.GetDescription()}");
                }
            }
            // The mode implementation is resolved by the assignment way's ordinal code as its key.
            var mode = workContext.Resolve<TaskAssignMode.ITaskAssignMode>(assignWay.OrdinalCode());
            // The similarity mode needs the rule line, data provider and workbench service set
            // before Init.
            if (assignWay == WorkBenchTaskAssignmentWay.相似度)
            {
                (mode as TaskAssignMode.SkuSimilarityTaskAssignMode).SetRuleDetail(ruleDetail);
                (mode as TaskAssignMode.SkuSimilarityTaskAssignMode).SetTaskDataProvider(taskDataProvider);
                (mode as TaskAssignMode.SkuSimilarityTaskAssignMode).SetWorkbenchService(service);
            }
            // Init comes last so the similarity setters above are in place first.
            mode.Init(groupTasks);
            return mode;
        }
    }
}
