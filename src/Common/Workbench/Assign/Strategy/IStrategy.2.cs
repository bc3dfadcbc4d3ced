using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode;
using SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.Strategy
{
    /// <summary>
    /// 工作台任务指派策略
    /// </summary>
    public interface IStrategy
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(ITaskAssignMode taskAssignMode, workstation_assignment_rule_detail ruleDetail);

        /// <summary>
        /// 设置数据源
        /// </summary>
        void SetDataProvider(ITaskDataProvider taskDataProvider);

        /// <summary>
        /// 计算任务指派结果
        /// </summary>
        List<AssignWorkbenchResult> Calculator(List<equipment_management> equs);
    }
}
