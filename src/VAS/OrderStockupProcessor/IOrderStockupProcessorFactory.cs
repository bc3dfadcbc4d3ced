/*
 * Creates an order stockup processor; the assembly, disassembly and VAS factories extend it.
 */
namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// 备货工厂
    /// </summary>
    public interface IOrderStockupProcessorFactory
    {
        IOrderStockupProcessor Create();
    }
}
