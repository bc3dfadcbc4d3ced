// Stand-in for the maker's framework (Quantum.FrameWorkCore.Data.Pattern), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Data.Pattern
{
    public static class UnityHelper
    {
    }
}
