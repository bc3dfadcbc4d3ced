/*
 * Supplies workbench task data for assignment. The rule detail and the workbench service are set
 * through separate setters. GetTaskDatas serves a list of equipment, and
 * GetEquipmentProcessingTaskDatas serves a single equipment.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    /// <summary>
    /// 任务数据提供。
    /// </summary>
    public interface ITaskDataProvider
    {
        void SetRuleDetail(workstation_assignment_rule_detail ruleDetail);
        void SetWorkbenchService(IWorkbenchService service);
        List<IWorkbenchTaskData> GetTaskDatas(List<equipment_management> equs);
        List<IWorkbenchTaskData> GetEquipmentProcessingTaskDatas(equipment_management equ);
    }
}
