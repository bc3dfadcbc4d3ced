// Stand-in for the maker's framework (Quantum.FrameWorkCore.Utility), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Utility
{
    public static class DataConver
    {
    }
}
