using Quantum.Framework;
using SCM.WMS7.Service.Inv.AllocationInvProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.InvProvide
{
    /// <summary>
    /// Creates inventory providers for allocation using the work context.
    /// </summary>
    public class AllocationInvProvideFactory : IAllocationInvProvideFactory
    {
        private IWmsWorkContext workContext;
        public AllocationInvProvideFactory(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

    }
}
