/*
 * Filters replenishment tasks through LocGroupTaskFilter using their to-location; other task types
 * give it a null location.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    public class ReplenishmentToLocGroupTaskFilter : LocGroupTaskFilter
    {
        public ReplenishmentToLocGroupTaskFilter(CacheLocationData locData) : base(locData)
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
