/*
 * Workbench assignment strategy facade: Init binds a rule detail, a task data provider and a
 * workbench service, and Calculator turns equipment plus dimension-grouped tasks into
 * AssignWorkbenchResult items for the equipment in the list.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.StrategyFacade
{
    /// <summary>
    /// 工作台指派策略
    /// </summary>
    public interface IStrategyFacade
    {
        void Init(workstation_assignment_rule_detail ruleDetail, ITaskDataProvider taskDataProvider, IWorkbenchService service);

        /// <summary>
        /// 计算策略
        /// 1.计算策略期设备数量
        /// 2.计算策略期内任务数量
        /// 3.依据不同维度分配任务
        /// </summary>
        List<AssignWorkbenchResult> Calculator(List<equipment_management> equs, List<DimensionGroupTask> groupTasks);
    }
}
