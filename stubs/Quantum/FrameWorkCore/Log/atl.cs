// Stand-in for the maker's framework (Quantum.FrameWorkCore.Log), which can't be had: the answer object that
// carrier print proxies hand back (ResponseData): it carries the waybill, and is written to the print log
// and the caller as { "WayBill": ... }.
namespace Quantum.FrameWorkCore.Log
{
    public class atl<T>
    {
        public atl(T wayBill)
        {
            WayBill = wayBill;
        }

        public T WayBill { get; }
    }
}
