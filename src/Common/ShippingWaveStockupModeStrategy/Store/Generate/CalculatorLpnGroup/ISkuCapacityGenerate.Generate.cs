using SCM.WMS7.Model.Models;
using static SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup.CalculatorLpnGroupAbstrator;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    /// <summary>
    /// 提供商品的容量生成器接口
    /// </summary>
    public interface ISkuCapacityGenerate
    {
        /// <summary>
        /// 生成对应箱规的容量
        /// </summary>
        CapacityInfo Generate(sku sku, string packId);
    }
}
