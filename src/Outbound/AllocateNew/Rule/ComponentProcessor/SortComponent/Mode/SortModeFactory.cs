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
    }
}
