/*
 * Carries out the shipping step of an outbound order line, and its cancellation, on pick details
 * given through SetProcessData. Process moves each given quantity from a pick's picked quantity to
 * its shipped quantity, and CancelProcess moves it back. Both store the sum in shippedQty. The
 * UpdateDetailInfo and UpdateOrderInfo overrides then move that total from picked to shipped on
 * the line and the order. The pick map must be set before Process or CancelProcess runs.
 * shippedQty must hold a value, from those methods or from SetShippingQty, when the update
 * overrides run.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.BLL;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Common.Processor.DetailProcessor
{
    public partial class ShippingProcessor : OutboundDetailAbstractProcessor
    {
        /// <summary>
        /// Run total, set by SetShippingQty or by Process and CancelProcess as the sum of the pick
        /// quantities.
        /// </summary>
        private decimal? shippedQty;
        /// <summary>
        /// Maps each pick detail to the quantity shipped or un-shipped; Process and CancelProcess
        /// iterate it with no null check.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> picks;

        public ShippingProcessor(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override void Init(shipping_order_detail detail)
        {
            base.Init(detail);
        }

        public void SetShippingQty(decimal shippedQty)
        {
            this.shippedQty = shippedQty;
        }

        public override int Step
        {
            get
            {
                return OrderOptionStep.Shipping;
            }
        }

        public override string Description
        {
            get
            {
                return C.R("发货");
            }
        }

        public decimal ShippedQty
        {
            // Reads 0 while no quantity is set.
            get { return (this.shippedQty ?? 0); }
        }


        protected override void UpdateDetailInfo()
        {
            var tmp = this.Detail.SHIPPED_QTY;
            // Nullable Value throws when shippedQty is unset. The same quantity leaves the line's
            // picked quantity as it enters the shipped quantity; a null picked quantity stays
            // null.
            var qty = this.shippedQty.Value;
            this.Detail.SHIPPED_QTY = tmp == null ? (decimal?)null : tmp + qty;

            this.Detail.PICKED_QTY -= qty;
        }

        protected override void UpdateOrderInfo()
        {
            var totalQty = this.shippedQty.Value;
            this.UpdateOrderInfo(totalQty);
        }

        /// <summary>
        /// 订单批量发货量
        /// </summary>
        /// <param name="totalQty"></param>
        public void UpdateOrderInfo(decimal totalQty = 0)
        {
            {
                var tmp = this.Order.TOTAL_SHIPPED_QTY;
                this.Order.TOTAL_SHIPPED_QTY = tmp == null ? (decimal?)null : tmp + totalQty;
            }
            // The order's total picked quantity drops by the same amount, mirroring the line.
            this.Order.TOTAL_PICKED_QTY -= totalQty;
        }

        /// <summary>
        /// 设置具体的处理数据
        /// </summary>
        /// <param name="data"></param>
        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> data)
        {
            this.picks = data;
        }

        protected override int GetProcessStatus()
        {
            if (this.Detail.SHIPPED_QTY == 0)
            {
                return ProcessStatus.New;
            }
            else if (this.Detail.SHIPPED_QTY >= this.Detail.ORDER_QTY)
            {
                // With order quantity 10, shipped 10 or more gives Complete when shipping but New
                // when cancelling.
                return this.IsForward ? ProcessStatus.Complete : ProcessStatus.New;
            }
            else
            {
                return ProcessStatus.Processing;
            }
        }

        /// <summary>
        /// 发货: 每条拣货按给出的数量从拣货量转入发货量, 拣货全部发完为已发货, 否则部分发货; 发货量为这些数量之和
        /// </summary>
        protected override void Process()
        {
            this.CheckExist();
            foreach (var pick in this.picks.Keys)
            {
                var qty = this.picks[pick];
                pick.SHIPPED_QTY = (pick.SHIPPED_QTY ?? 0) + qty;
                pick.PICKED_QTY = (pick.PICKED_QTY ?? 0) - qty;
                // Example: picked 8 and shipping 5 leaves picked 3, so PartShipped; shipping 8
                // leaves 0, so Shipped.
                pick.ORDER_STATUS_SC = pick.PICKED_QTY > 0 ? OrderStatus.PartShipped : OrderStatus.Shipped;
                pick.SHIPPED_DATE = DateTime.Now;
                this.AutoFillModelData(pick);
            }
            // This replaces any quantity set through SetShippingQty with the actual sum.
            this.shippedQty = this.picks.Values.Sum();
        }

        /// <summary>
        /// 取消发货: 每条拣货按给出的数量从发货量退回拣货量, 没有发货量时回到已拣货
        /// </summary>
        protected override void CancelProcess()
        {
            this.CheckExist();
            foreach (var pick in this.picks.Keys)
            {
                var qty = this.picks[pick];
                pick.SHIPPED_QTY = (pick.SHIPPED_QTY ?? 0) - qty;
                pick.PICKED_QTY = (pick.PICKED_QTY ?? 0) + qty;
                pick.ORDER_STATUS_SC = pick.SHIPPED_QTY > 0 ? OrderStatus.PartShipped : OrderStatus.Picked;
                // The ship date is cleared only when nothing remains shipped on the pick.
                if (pick.SHIPPED_QTY <= 0)
                {
                    pick.SHIPPED_DATE = null;
                }
                this.AutoFillModelData(pick);
            }
            this.shippedQty = this.picks.Values.Sum();
        }

        /// <summary>
        /// 上一步(拣货)的状态: 拣货量与发货量合计达到订单量为完成, 否则处理中
        /// </summary>
        protected override int GetPreviousProcessStatus()
        {
            // Shipping moves quantity out of picked, so picked plus shipped is what the line has
            // picked. Order 10, picked 4 and shipped 6 gives Complete.
            if ((this.Detail.PICKED_QTY ?? 0) + (this.Detail.SHIPPED_QTY ?? 0) >= this.Detail.ORDER_QTY)
            {
                return ProcessStatus.Complete;
            }
            return ProcessStatus.Processing;
        }

        public override void DoSomethingAftherReceipt()
        {
            // Passes the order, warehouse and direction to the shared after-shipping routine.
            _outcommonmethod.DoSomethingAfterShipping(this.Order, this.WhGID, this.IsForward, true, false);
        }
    }
}
