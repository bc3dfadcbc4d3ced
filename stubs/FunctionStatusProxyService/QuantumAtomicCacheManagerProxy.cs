// Stand-in for the outside library FunctionStatusProxyService, which no registry serves: declared from its uses in src/.
namespace FunctionStatusProxyService
{
    public class QuantumAtomicCacheManagerProxy
    {
    }
}
