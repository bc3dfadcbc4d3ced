using Quantum;
using Quantum.Framework;
using Quantum.Web;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.ConditionComponent.Mode
{
    /// <summary>
    /// Factory for condition modes. It keeps the work context, and no creation logic is shown here.
    /// </summary>
    public class ConditionModeFactory : IConditionModeFactory
    {
        private IWmsWorkContext workContext;

        public ConditionModeFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

    }
}
