/*
 * Keeps only the tasks whose location, chosen by the subclass through GetLoc, resolves in the
 * location cache to a location with a non-empty LOC_GROUP.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.WorkbenchTaskData;
using SCM.WMS7.Service.Common.Cache;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    /// <summary>
    /// 库位组任务过滤器
    /// </summary>
    public abstract class LocGroupTaskFilter : ITaskFilter
    {
        private CacheLocationData locData;

        protected abstract string GetLoc(IWorkbenchTaskData task);

        protected LocGroupTaskFilter(CacheLocationData locData)
        {
            this.locData = locData;
        }

        public List<IWorkbenchTaskData> Filter(List<IWorkbenchTaskData> taskDatas)
        {
            return taskDatas.Where(n =>
            {
                // Register sets the cache's current location, so it must come before GetLocation;
                // a null location or an empty group drops the task.
                this.locData.Register(GetLoc(n));
                return !string.IsNullOrEmpty(this.locData.GetLocation()?.LOC_GROUP);
            }).ToList();
        }
    }
}
