// Stand-in for the maker's framework (Quantum.FrameWorkCore.EFEx), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.EFEx
{
    public static class AutoMapperTool
    {
    }
}
