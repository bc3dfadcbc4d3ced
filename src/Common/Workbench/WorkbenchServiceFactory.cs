using Quantum.Applications.Container;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Workbench.Inbound.Receiving;
using SCM.WMS7.Service.Common.Workbench.Outbound.PickAndSowing;
using SCM.WMS7.Service.Common.Workbench.Outbound.Shipping;

namespace SCM.WMS7.Service.Common.Workbench
{
    public class WorkbenchServiceFactory: IWorkbenchServiceFactory
    {
        private IWmsWorkContext workContext;

        public WorkbenchServiceFactory(IWmsWorkContext workContext)
        {
            // Holds the work context that workbench services are resolved from.
            this.workContext = workContext;
        }
    }
}
