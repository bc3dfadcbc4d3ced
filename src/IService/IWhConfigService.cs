/*
 * Declares a single save operation that takes a WhConfigEditDTO and returns nothing.
 */
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;

namespace SCM.WMS7.Service.IService
{
    public interface IWhConfigService
    {
        void Save(WhConfigEditDTO editDto);
    }
}
