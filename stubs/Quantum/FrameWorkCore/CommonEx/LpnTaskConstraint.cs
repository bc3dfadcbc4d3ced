// Stand-in for the maker's framework (Quantum.FrameWorkCore.CommonEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.CommonEx
{
    public static class LpnTaskConstraint
    {
    }
}
