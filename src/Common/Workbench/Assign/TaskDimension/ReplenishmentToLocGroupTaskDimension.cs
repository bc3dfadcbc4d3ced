/*
 * Groups replenishment tasks by the location group of their to-location; other task types pass a
 * null location to the cache lookup in TaskDimensionLocGroupBase.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public class ReplenishmentToLocGroupTaskDimension : TaskDimensionLocGroupBase
    {
        public ReplenishmentToLocGroupTaskDimension(CacheLocationData locData) : base(locData)
        {

        }
        protected override string GetLoc(IWorkbenchTaskData task)
        {
            if (!(task is replenishment detail))
            {
                return null;
            }
            return detail.TO_LOC;
        }
    }
}
