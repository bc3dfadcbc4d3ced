/*
 * Assignment mode: Init loads dimension-grouped tasks, and GetEquipmentTasks takes one piece of
 * equipment and an integer quantity, returning grouped tasks.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode
{
    /// <summary>
    /// 作业指派模式
    /// </summary>
    public interface ITaskAssignMode
    {
        void Init(List<DimensionGroupTask> groupTasks);

        List<DimensionGroupTask> GetEquipmentTasks(equipment_management equ, int qty);
    }
}
