/*
 * Answers whether an order has started, or is processing, a given integer step.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderProcessStatus
{
    /// <summary>
    /// 订单进度明细接口
    /// </summary>
    public interface IOrderProcessStatus
    {
        bool IsStart(int step);
        bool IsProcessing(int step);
    }
}
