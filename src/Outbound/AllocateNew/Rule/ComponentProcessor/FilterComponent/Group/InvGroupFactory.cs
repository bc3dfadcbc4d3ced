using Quantum;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Group
{
    /// <summary>
    /// Factory for inventory groupers. It keeps the work context, and no creation logic is shown
    /// here.
    /// </summary>
    public class InvGroupFactory : IInvGroupFactory
    {
        private IWmsWorkContext workContext;

        public InvGroupFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

    }
}
