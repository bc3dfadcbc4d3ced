/*
 * Groups putaway task details by the location group of their suggested location; any other task
 * type passes a null location to the cache lookup in TaskDimensionLocGroupBase.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public class PutawayTaskLocGroupTaskDimension : TaskDimensionLocGroupBase
    {
        public PutawayTaskLocGroupTaskDimension(CacheLocationData locData) : base(locData)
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
