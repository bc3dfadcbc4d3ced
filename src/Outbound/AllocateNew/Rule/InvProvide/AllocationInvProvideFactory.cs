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

        /// <summary>
        /// A new provider of the warehouse stock (AllocationInvProvide) on each call; owner and conditions are set on it.
        /// </summary>
        public IAllocationInvProvide CreateProvide()
        {
            return new SCM.WMS7.Service.Inv.AllocationInvProvide.AllocationInvProvide(workContext);
        }

    }
}
