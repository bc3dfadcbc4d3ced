/*
 * Creates a replenishment data provider for a sku_replenishment record.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide;

public interface ISkuReplenishmentDataFactory
{
    ISkuReplenishmentDataProvoide Create(sku_replenishment skuRep);
}
