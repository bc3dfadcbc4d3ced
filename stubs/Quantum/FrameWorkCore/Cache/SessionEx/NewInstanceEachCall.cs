// Stand-in for the maker's framework (Quantum.FrameWorkCore.Cache.SessionEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Cache.SessionEx
{
    public static class NewInstanceEachCall
    {
    }
}
