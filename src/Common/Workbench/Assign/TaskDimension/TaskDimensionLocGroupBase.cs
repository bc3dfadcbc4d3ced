/*
 * Derives a group key from a task's location by registering it with the location cache and reading
 * back that location's group.
 */
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    public abstract class TaskDimensionLocGroupBase : TaskDimensionGroupBase
    {
        private CacheLocationData locData;

        protected TaskDimensionLocGroupBase(CacheLocationData locData)
        {
            this.locData = locData;
        }

        protected abstract string GetLoc(IWorkbenchTaskData task);
        public override string GetGroupKey(IWorkbenchTaskData task)
        {
            locData.Register(GetLoc(task));
            // No matching location gives a null key, so all such tasks share one group.
            return locData.GetLocation()?.LOC_GROUP;
        }
    }
}
