// Stand-in for the maker's framework (Quantum.FrameWorkCore.BaseClass.Service), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.BaseClass.Service
{
    public static class SurplusAllocateSetting
    {
    }
}
