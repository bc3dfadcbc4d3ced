/*
 * Offers a processing check and an order creation that returns a string.
 */
namespace SCM.WMS7.Service.Common.Processor.ManufacturePlanOrder
{
    /// <summary>
    /// 委托加工订单处理接口
    /// </summary>
    public interface IManufacturePlanOrder
    {
        void CheckProcessing();

        string CreateOrder();
    }
}
