using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Mode
{
    /// <summary>
    /// Holds the work context for resolving sort modes.
    /// </summary>
    public class SortModeFactory:ISortModeFactory
    {
        private IWmsWorkContext workContext;

        public SortModeFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// The configured mode, the one the component's own settings drive (the component holds no column choosing
        /// another; the API and stored-procedure modes show no work in the tree).
        /// </summary>
        public ISortMode CreateSortMode(SCM.WMS7.Model.Models.inv_sort_component component)
        {
            var mode = workContext.Resolve<ConfigureSortMode>();
            mode.Init(component);
            return mode;
        }
    }
}
