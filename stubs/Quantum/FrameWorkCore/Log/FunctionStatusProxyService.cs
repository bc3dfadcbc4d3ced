// Stand-in for the maker's framework (Quantum.FrameWorkCore.Log), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkCore.Log
{
    public static class FunctionStatusProxyService
    {
    }
}
