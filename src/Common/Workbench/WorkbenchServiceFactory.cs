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

        /// <summary>
        /// The workbench service of the module (receipt putaway, replenishment, pick and sowing);
        /// each module has one implementation, so type selects nothing further.
        /// </summary>
        public IWorkbenchService CreateService(SCM.WMS7.DTO.Enum.Module module, string type)
        {
            switch (module)
            {
                case SCM.WMS7.DTO.Enum.Module.Receipt:
                    return workContext.Resolve<IPutawayWorkbenchService>();
                case SCM.WMS7.DTO.Enum.Module.REPLENISHMENT:
                    return workContext.Resolve<IReplenishmentWorkbenchService>();
                case SCM.WMS7.DTO.Enum.Module.拣货播种:
                    // Its orders come from the shipping order data source, as PickAndSowingWorkbenchAppService gives it.
                    var service = workContext.Resolve<IPickAndSowingWorkbenchService>();
                    var dataSourceFactory = workContext.Resolve<Outbound.PickAndSowing.DataSource.IDataSourceFactory>();
                    dataSourceFactory.Init(typeof(Outbound.PickAndSowing.DataSource.ShippingOrderDataSource));
                    service.SetDataSourceFactory(dataSourceFactory);
                    return service;
                default:
                    throw new System.NotSupportedException($"No workbench service for module {module}");
            }
        }
    }
}
