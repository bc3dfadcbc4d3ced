// Stand-in for the maker's framework (Quantum.FrameWorkCore.Reflection), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Reflection
{
    public static class ReflectionTool
    {
    }
}
