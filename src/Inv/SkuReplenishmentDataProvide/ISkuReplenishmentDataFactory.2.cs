/*
 * Declares a factory that creates a SKU replenishment data provider from one replenishment record.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    public interface ISkuReplenishmentDataFactory
    {
        ISkuReplenishmentDataProvoide Create(sku_replenishment skuRep);
    }
}
