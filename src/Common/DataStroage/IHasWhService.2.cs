/*
 * Exposes a read-only WHConfigQueryDTO to callers.
 */
using Quantum.Infrastructure.Unity;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasWhService
    {
        WHConfigQueryDTO WhConfig { get; }
    }
}
