/*
 * Init loads the dimension-grouped tasks. GetEquipmentTasks takes one equipment and a quantity and
 * returns a list of groups for it.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode
{
    /// <summary>
    /// 任务分配算法
    /// </summary>
    public interface ITaskAssignMode
    {
        void Init(List<DimensionGroupTask> groupTasks);
        List<DimensionGroupTask> GetEquipmentTasks(equipment_management equ, int qty);
    }
}
