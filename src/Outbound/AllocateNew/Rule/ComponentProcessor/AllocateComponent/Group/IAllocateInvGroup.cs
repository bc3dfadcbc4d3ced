using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Group;

/// <summary>
/// 库存分组
/// </summary>
public interface IAllocateInvGroup
{
    /// <summary>
    /// 库存分组
    /// </summary>
    /// <param name="invs">库存</param>
    /// <returns>过滤后的库存</returns>
    List<GroupInv> Groups(List<vinventory> invs);

}
