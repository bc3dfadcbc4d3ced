// Stand-in for the maker's framework (Quantum.FrameWorkCore.Function), which can't be had: the framework's operation lock under this
// namespace; the same as Quantum.FrameWorkCore.Log.FunctionStatusProxyService (QuantumLockManagerProxy is inherited).
namespace Quantum.FrameWorkCore.Function
{
    public class FunctionStatusProxyService : global::Quantum.FrameWorkCore.Log.FunctionStatusProxyService
    {
        private FunctionStatusProxyService()
        {
        }
    }
}
