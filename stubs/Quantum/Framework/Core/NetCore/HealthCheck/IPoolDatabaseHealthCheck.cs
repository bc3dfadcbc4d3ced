// Stand-in for the maker's framework (Quantum.Framework.Core.NetCore.HealthCheck), which can't be had: declared from its uses in src/.
namespace Quantum.Framework.Core.NetCore.HealthCheck
{
    public interface IPoolDatabaseHealthCheck
    {
    }
}
