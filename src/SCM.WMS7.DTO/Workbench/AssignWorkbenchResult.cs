/*
 * Pairs a workbench name with the grouped tasks assigned to it.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Workbench
{
    public class AssignWorkbenchResult
    {
        public List<DimensionGroupTask> GroupTasks { get; set; }
        public string Workbench { get; set; }
    }
}
