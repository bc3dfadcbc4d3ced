/*
 * Holds what every strategy shares: the task assign mode and rule line set by Init, and the task
 * data provider set separately, which subclasses read inside Calculator.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.Strategy
{
    public abstract class StrategyBase : IStrategy
    {
        protected ITaskAssignMode taskAssignMode;
        protected workstation_assignment_rule_detail ruleDetail;
        protected ITaskDataProvider taskDataProvider;
        public abstract List<AssignWorkbenchResult> Calculator(List<equipment_management> equs);

        public void Init(ITaskAssignMode taskAssignMode,workstation_assignment_rule_detail ruleDetail)
        {
            this.ruleDetail = ruleDetail;
            this.taskAssignMode = taskAssignMode;
        }

        /// <summary>
        /// May stay null when SetDataProvider is never called; EquMaxTaskCountStrategy then skips
        /// subtracting processing tasks.
        /// </summary>
        public void SetDataProvider(ITaskDataProvider taskDataProvider)
        {
            this.taskDataProvider = taskDataProvider;
        }
    }
}
