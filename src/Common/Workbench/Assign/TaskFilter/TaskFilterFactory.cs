using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskFilter
{
    /// <summary>
    /// Holds the work context for building task filters.
    /// </summary>
    public class TaskFilterFactory : ITaskFilterFactory
    {
        private IWmsWorkContext workContext;
        public TaskFilterFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
    }
}
