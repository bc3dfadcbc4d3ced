/*
 * Selects an outbound order or order line through three Init overloads. It exposes the order, the
 * detail and the related stockup details, and also offers an order update, an IsCreateByOms check
 * and a no-sync switch.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// 出库明细流程处理接口（惟一性）
    /// </summary>
    public interface IOutboundDetail
    {
        /// <summary>
        /// 设置不同步出库订单
        /// </summary>
        void SetNotSyncOrder();


        void Init(string shippingOrderId);

        void Init(string shippingOrderId, decimal lineId);

        void Init(shipping_order_detail detail);

        void UpdateOrder();

        bool IsCreateByOms();

        /// <summary>
        /// 出库单
        /// </summary>
        shipping_order Order { get; set; }

        /// <summary>
        /// 出库单明细(只读属性)
        /// </summary>
        shipping_order_detail Detail { get; }

        /// <summary>
        /// 出库单明细对应备货明细（只读属性，为回滚作准备，实际不适合有该属性，后面根据情况考虑移除）
        /// </summary>
        List<shipping_stockup_detail> StockupDetails { get; }
    }
}
