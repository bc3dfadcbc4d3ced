/*
 * Computes shipping order line quantities from nullable fields, counting each null as 0.
 * Allocated, picked and shipped quantities, plus any extra occupied quantities, are subtracted
 * from the order quantity.
 */
using System;
using System.Linq;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service
{
    public static class ShippingOrderDetailExtensions
    {
        public static decimal GetOrderAllocatedQty(this shipping_order_detail detail, params decimal[] otherOccupyQty)
        {
            return (detail.ALLOCATED_QTY ?? default) + (detail.PICKED_QTY ?? default) + (detail.SHIPPED_QTY ?? default) + otherOccupyQty.Sum();
        }

        public static decimal GetOrderAvailableQty(this shipping_order_detail detail, params decimal[] otherOccupyQty)
        {
            return (detail.ORDER_QTY ?? default) - detail.GetOrderAllocatedQty(otherOccupyQty);
        }

        public static decimal GetOrderCanStockupQty(this shipping_order_detail detail, decimal? stockupedQty = default)
        {
            if (stockupedQty == null)
            {
                // A given stockupedQty, even 0, replaces STOCKUP_QTY; only null falls back to the
                // stored value.
                stockupedQty = detail.STOCKUP_QTY ?? default;
            }
            // Example: order 10, allocated+picked+shipped 4, stocked up 6 gives 10 - max(4, 6) =
            // 4.
            return (detail.ORDER_QTY ?? default) - Math.Max((detail.ALLOCATED_QTY ?? default) + (detail.PICKED_QTY ?? default) + (detail.SHIPPED_QTY ?? default), (decimal)stockupedQty);
        }

        public static bool IsAllocateCompleted(this shipping_order_detail detail)
        {
            // A line counts as fully allocated when nothing is left, including when it is
            // over-allocated and the result is negative.
            return detail.GetOrderAvailableQty() <= decimal.Zero;
        }
    }
}
