/*
 * Shares one stockup quantity pool across VAS order details in call order. Init sets the pool, and
 * each GetQty call takes the smaller of the detail's remaining need and what is left in the pool,
 * then subtracts that amount. The remaining need is VAS_QTY minus STOCKUP_QTY, with null counted
 * as 0. For example, with a pool of 10, a need of 6 takes 6, and a following need of 8 takes the
 * remaining 4.
 */
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using System;
using System.Linq;

namespace SCM.WMS7.Servic.VAS.VasOrder.GenerateProcess
{
    public class DefaultVasOrderDetailAssignInvDataProvide : IVasOrderDetailAssignQtyDataProvide
    {
        private decimal? stockupQty;
        public void Init(decimal stockupQty)
        {
            this.stockupQty = stockupQty;
        }

        public bool HasQty(SCM.WMS7.Model.Models.vas_order_detail detail)
        {
            // This reports only that Init has run; it stays true after the pool is drawn down to
            // 0.
            return this.stockupQty != null;
        }
        public decimal GetQty(SCM.WMS7.Model.Models.vas_order_detail detail)
        {
            // If STOCKUP_QTY exceeds VAS_QTY, the need is negative, so qty is negative and the
            // subtraction below grows the pool.
            var qty = Math.Min((detail.VAS_QTY ?? 0) - (detail.STOCKUP_QTY ?? 0), this.stockupQty ?? 0);

            this.stockupQty = this.stockupQty != null ? this.stockupQty - qty : null;

            return qty;
        }
    }
}
