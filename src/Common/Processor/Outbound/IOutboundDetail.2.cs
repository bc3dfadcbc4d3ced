/*
 * Holds one outbound order and detail. It is set up by order id, by order id plus line id, or from
 * a detail. It can update the order, turn off order syncing, report whether Oms created it, and
 * list stockup details.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    /// <summary>
    /// 出库明细处理接口
    /// </summary>
    public interface IOutboundDetail
    {
        shipping_order Order { get; set; }

        shipping_order_detail Detail { get; }

        void SetNotSyncOrder();

        void Init(string shippingOrderId);

        void Init(string shippingOrderId, decimal lineId);

        void Init(shipping_order_detail detail);

        void UpdateOrder();

        bool IsCreateByOms();

        List<shipping_stockup_detail> StockupDetails { get; }
    }
}
