/*
 * Stores the pool of grouped tasks that subclasses hand out from. Init replaces the pool and then
 * calls Reset, so subclasses clear their per-run selection state each time a new pool arrives.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode
{
    public abstract class TaskAssignModeBase : ITaskAssignMode
    {
        protected List<DimensionGroupTask> groupTasks;
        public abstract List<DimensionGroupTask> GetEquipmentTasks(equipment_management equ, int qty);

        public void Init(List<DimensionGroupTask> groupTasks)
        {
            this.groupTasks = groupTasks;
            Reset();
        }

        protected virtual void Reset()
        {

        }
    }
}
