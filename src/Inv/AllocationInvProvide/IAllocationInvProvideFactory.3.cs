/*
 * Declares a factory whose single method returns a new allocation inventory provider.
 */
using SCM.WMS7.Service.Outbound.Inv;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    public interface IAllocationInvProvideFactory
    {
        IAllocationInvProvide CreateProvide();
    }
}
