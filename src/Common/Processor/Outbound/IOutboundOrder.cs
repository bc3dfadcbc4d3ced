/*
 * Outbound order context, initialised by id or from an order object. It exposes the order
 * read-only and offers an IsCreateByOms check.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// 出库单流程处理接口
    /// </summary>
    public interface IOutboundOrder
    {
        void Init(string shippingOrderId);

        void Init(shipping_order order);
        bool IsCreateByOms();

        shipping_order Order { get; }
    }
}
