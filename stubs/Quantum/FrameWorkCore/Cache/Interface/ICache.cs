// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache.Interface), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Cache.Interface
{
    public interface ICache
    {
    }
}
