// Stand-in for the maker's framework (Quantum.Applications.QuantumLock.QuantumLockManagerProxy), which can't be had: declared from its uses in src/.
namespace Quantum.Applications.QuantumLock.QuantumLockManagerProxy
{
    public class GetQuantumLockManager
    {
    }
}
