/*
 * Hands out grouped tasks in list order, each call taking the next qty groups after a cursor that
 * Init resets.
 */
using SCM.WMS7.DTO.Workbench;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskAssignMode
{
    public class EmptyTaskAssignMode : TaskAssignModeBase
    {
        int idx = 0;

        protected override void Reset()
        {
            idx = 0;
        }
        public override List<DimensionGroupTask> GetEquipmentTasks(equipment_management equ, int qty)
        {
            var tasks = groupTasks.Skip(idx).Take(qty).ToList();
            // Advances by the full qty, so once past the end, later calls get empty lists.
            idx += qty;
            return tasks;
        }
     
    }
}
