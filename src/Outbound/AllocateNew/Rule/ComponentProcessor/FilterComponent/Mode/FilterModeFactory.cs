using Quantum;
using Quantum.Framework;
using Quantum.Web;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Mode
{
    /// <summary>
    /// Factory for filter modes. It keeps the work context, and no creation logic is shown here.
    /// </summary>
    public class FilterModeFactory : IFilterModeFactory
    {
        private IWmsWorkContext workContext;

        public FilterModeFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }
    }
}
