// Stand-in for the maker's framework (Quantum.FrameWorkCore.FastCode.Model), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.FastCode.Model
{
    public static class EvtatroDBSchemas
    {
    }
}
