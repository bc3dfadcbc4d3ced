/*
 * Computes workstation assignment results for a list of equipment. Init pairs the strategy with an
 * ITaskAssignMode and a rule detail. SetDataProvider attaches an ITaskDataProvider. Calculator
 * returns an AssignWorkbenchResult list for the given equipment_management rows.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.Strategy
{
    /// <summary>
    /// 分配策略
    /// </summary>
    public interface IStrategy
    {
        void Init(ITaskAssignMode taskAssignMode, workstation_assignment_rule_detail ruleDetail);
        void SetDataProvider(ITaskDataProvider taskDataProvider);
        List<AssignWorkbenchResult> Calculator(List<equipment_management> equs);
    }
}
