// Stand-in for the maker's framework (Quantum.FrameWorkCore.DistributedLock), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.DistributedLock
{
    public class BillingOperationDesc
    {
    }
}
