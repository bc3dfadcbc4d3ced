/*
 * Filters putaway task details through LocGroupTaskFilter using their suggested location; other
 * task types give it a null location.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    public class PutawayTaskLocGroupTaskFilter : LocGroupTaskFilter
    {
        public PutawayTaskLocGroupTaskFilter(CacheLocationData locData) : base(locData)
        {

        }
        protected override string GetLoc(IWorkbenchTaskData task)
        {
            if (!(task is putaway_task_detail detail))
            {
                return null;
            }
            return detail.SUGGEST_LOC;
        }
    }
}
