/*
 * Exposes a read-only WHConfigQueryDTO through the WhConfig property getter.
 */
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common.DataStroage
{
    public interface IHasWhService
    {
        WHConfigQueryDTO WhConfig { get; }
    }
}
