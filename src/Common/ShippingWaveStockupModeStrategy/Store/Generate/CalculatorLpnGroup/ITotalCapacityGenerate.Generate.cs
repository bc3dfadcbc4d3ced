using static SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup.CalculatorLpnGroupAbstrator;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    /// <summary>
    /// 容量生成器
    /// </summary>
    public interface ITotalCapacityGenerate
    {
        /// <summary>
        /// 二次分配默认 集货指令生成的指令
        /// </summary>
        CapacityInfo Generate(string customerId, string locGroup);
    }
}
