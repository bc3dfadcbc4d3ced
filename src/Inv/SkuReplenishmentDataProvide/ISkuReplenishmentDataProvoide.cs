/*
 * Gives a replenishment record's stock quantity and location ids once Init has received the
 * record.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide;

/// <summary>
/// 补货池的基础数据提供器
/// </summary>
public interface ISkuReplenishmentDataProvoide
{
    void Init(sku_replenishment skuRep);
    decimal GetInvQty();

    List<string> GetLocIds();
}
