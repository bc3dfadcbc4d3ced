// Stand-in for the maker's framework (Quantum.FrameWorkCore.Caching), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Caching
{
    public static class LocalConst
    {
    }
}
