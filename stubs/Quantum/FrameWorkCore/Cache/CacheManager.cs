// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Cache
{
    public class CacheManager
    {
    }
}
