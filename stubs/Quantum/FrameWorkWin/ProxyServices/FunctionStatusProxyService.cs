// Stand-in for the maker's framework (Quantum.FrameWorkWin.ProxyServices), which can't be had: declared from its uses in src/.
namespace Quantum.FrameWorkWin.ProxyServices
{
    public static class FunctionStatusProxyService
    {
    }
}
