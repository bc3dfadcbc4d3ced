// Stand-in for the maker's framework (Quantum.Framework), which can't be had: gives a work context's message
// channel publisher.
namespace Quantum.Framework
{
    public static class PubMessageProcessExtensions
    {
        public static PubMessageProcess GetPubMessageProcess(this IWmsWorkContext unity) => new PubMessageProcess(unity);
    }
}
