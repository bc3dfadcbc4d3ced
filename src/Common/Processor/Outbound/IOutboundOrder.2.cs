/*
 * Loads an outbound shipping_order by id or from an instance, and reports whether Oms created it.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// 出库单处理接口
    /// </summary>
    public interface IOutboundOrder
    {
        shipping_order Order { get; }

        void Init(string shippingOrderId);

        void Init(shipping_order order);

        bool IsCreateByOms();
    }
}
