using SCM.WMS7.Service.Common.Cache;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Workbench.Assign.TaskDataProvider
{
    public class TaskDataProviderFactory:ITaskDataProviderFactory
    {
        private IWmsWorkContext workContext;
        public TaskDataProviderFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
    }
}
