using Quantum;
using Quantum.Framework;
using Quantum.Web;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    /// <summary>
    /// Factory for filter modes, resolved from the work context.
    /// </summary>
    public class FilterModeFactory : IFilterModeFactory
    {
        private IWmsWorkContext workContext;

        public FilterModeFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// The configured mode, the one the component's own settings drive (the component holds no column choosing
        /// another; the API and stored-procedure modes show no work in the tree).
        /// </summary>
        public IFilterMode CreateMode(SCM.WMS7.Model.Models.inv_filter_component component)
        {
            var mode = workContext.Resolve<ConfigureFilterMode>();
            mode.Init(component);
            return mode;
        }
    }
}
