using SCM.RoleManage.DTO;

namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public interface IConfigRelatedData
    {
        /// <summary>The configuration of the warehouse wH_GID.</summary>
        WHConfigQueryDTO GetWarehouseConfig(string wH_GID);
    }
}
