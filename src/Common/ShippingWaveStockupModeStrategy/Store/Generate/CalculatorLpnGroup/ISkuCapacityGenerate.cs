/*
 * Generates a CapacityInfo from a sku entity and a pack id string.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    public interface ISkuCapacityGenerate
    {
        CalculatorLpnGroupAbstrator.CapacityInfo Generate(sku sku, string packId);
    }
}
