// Stand-in for the maker's framework (Quantum.FrameWorkCore.Function), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Function
{
    public static class FunctionStatusProxyService
    {
    }
}
