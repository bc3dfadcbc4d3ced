/*
 * Allocation processor whose candidate stock rows are set through SetInventory.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Outbound.Allocate;

public interface IAllocateDataProcessorByInv : IAllocateDataProcessor
{
    /// <summary>
    /// 设置分配库存
    /// </summary>
    /// <param name="invs">库存信息</param>
    void SetInventory(List<vinventory> invs);
}
