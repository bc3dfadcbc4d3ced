/*
 * A single step that takes stock rows and returns a vinventory list.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.UnholdInventory;

/// <summary>
/// 解除库存占用服务
/// </summary>
public interface IUnholdInventory
{
    List<vinventory> HoldAvalilableQty(List<vinventory> invs);
}
