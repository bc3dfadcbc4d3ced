// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache), which can't be had: the cache provider that
// CacheManager.GetCache() is taken as (ICacheProvider cache = CacheManager.GetCache()).
namespace Quantum.FrameWorkCore.Cache
{
    public interface ICacheProvider : global::Quantum.FrameWorkCore.Cache.Interface.ICache
    {
    }
}
