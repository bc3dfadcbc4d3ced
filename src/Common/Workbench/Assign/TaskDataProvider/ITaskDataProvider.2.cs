/*
 * Workbench task data source: the rule detail and workbench service arrive through setters,
 * GetTaskDatas returns task data for a list of equipment, and GetEquipmentProcessingTaskDatas
 * returns task data for one piece of equipment.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    /// <summary>
    /// 任务数据提供类
    /// 负责任务的过滤，提供任务数据
    /// </summary>
    public interface ITaskDataProvider
    {
        void SetRuleDetail(workstation_assignment_rule_detail ruleDetail);

        void SetWorkbenchService(IWorkbenchService service);

        /// <summary>
        /// 获取任务数据
        /// </summary>
        List<IWorkbenchTaskData> GetTaskDatas(List<equipment_management> equs);

        /// <summary>
        /// 获取设备现有作业数量
        /// </summary>
        List<IWorkbenchTaskData> GetEquipmentProcessingTaskDatas(equipment_management equ);
    }
}
