/*
 * Registers a callback on the allocation hook that, before order status is updated, resets a
 * detail's ORDER_QTY to the quantity from GetOrderAllocatedQty and lowers the cached order's
 * TOTAL_ORDER_QTY by the same difference; without a hook nothing is registered.
 */
using Quantum.Framework.WebApp.Controllers.Request;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Data;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public class UpdateOrderQtyStrategy : PostStrategyChain
    {
        private AllocateInfo allocateInfo;
        private CacheShippingOrderRelatedData relatedData;

        public UpdateOrderQtyStrategy(AllocateInfo allocateInfo, CacheShippingOrderRelatedData relatedData)
        {
            this.allocateInfo = allocateInfo;
            this.relatedData = relatedData;
        }

        protected override void DoProcess()
        {
            if (allocateInfo.Hook == null)
            {
                return;
            }
            allocateInfo.Hook.RegisterDoBeforeUpdateStatus(UpdateOrderQty);
        }

        private void UpdateOrderQty(shipping_order_detail detail)
        {
            // Details with nothing allocated keep their order quantity.
            if (detail.ALLOCATED_QTY > 0 )
            {
                decimal? originalOrderQty = detail.ORDER_QTY;
                detail.ORDER_QTY = detail.GetOrderAllocatedQty();
                shipping_order order = relatedData.GetOrder();
                // The total is adjusted only when the cached order is this detail's order, and a
                // null order skips it; for example ORDER_QTY 10 becoming 6 takes a total of 30 to
                // 26, and a null in any term makes the total null.
                if (order?.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID)
                {
                    order.TOTAL_ORDER_QTY = order.TOTAL_ORDER_QTY - (originalOrderQty - detail.ORDER_QTY);
                }
            }
        }
    }
}
