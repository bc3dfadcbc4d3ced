/*
 * Base factory for stockup processors; the derived factories add configuration before Create.
 */
namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public interface IOrderStockupProcessorFactory
    {
        IOrderStockupProcessor Create();
    }
}
