using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDimension
{
    /// <summary>
    /// Holds the work context for building task dimensions.
    /// </summary>
    public class TaskDimensionFactory : ITaskDimensionFactory
    {
        private IWmsWorkContext workContext;
        public TaskDimensionFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
    }
}
