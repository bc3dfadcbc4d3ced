// Stand-in for the maker's framework (Quantum.Framework.Core.StandardLib.Utility), which can't be had: the
// base of the framework's caches; the process cache (Quantum.FrameWorkCore.Cache.CacheManager) is one.
namespace Quantum.Framework.Core.StandardLib.Utility
{
    public abstract class CacheQuantum
    {
    }
}
