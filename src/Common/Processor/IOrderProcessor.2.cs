/*
 * Declares a single method that processes an order by its id.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 订单处理
    /// </summary>
    public interface IOrderProcessor
    {
        void Exceute(string orderId);
    }
}
