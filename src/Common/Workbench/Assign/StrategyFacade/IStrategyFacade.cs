/*
 * Init takes the rule detail, a task data provider and the workbench service. Calculator takes
 * equipment rows together with tasks already grouped into DimensionGroupTask entries, and returns
 * AssignWorkbenchResult entries. The usings bring in filter and dimension namespaces next to the
 * provider.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter;
using System.Collections.Generic;
using SCM.WMS7.DTO.Workbench;

namespace SCM.WMS7.Service.Common.Workbench.Assign.StrategyFacade
{
    /// <summary>
    /// 处理器和中间层。
    /// 用于处理分配算法各个步骤间的关联。
    /// </summary>
    public interface IStrategyFacade
    {
        void Init(workstation_assignment_rule_detail ruleDetail, ITaskDataProvider taskDataProvider, IWorkbenchService service);
        List<AssignWorkbenchResult> Calculator(List<equipment_management> equs, List<DimensionGroupTask> groupTasks);
    }
}
