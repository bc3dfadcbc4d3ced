/*
 * Generates the same CapacityInfo type, but from a customer id and a location group string.
 */
namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    public interface ITotalCapacityGenerate
    {
        CalculatorLpnGroupAbstrator.CapacityInfo Generate(string customerId, string locGroup);
    }
}
