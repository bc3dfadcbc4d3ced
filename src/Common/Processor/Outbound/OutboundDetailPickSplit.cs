/*
 * Adapts the outbound split processor to picked quantities. A line counts as done once picked
 * reaches the order quantity, and its split quantity is picked plus shipped. Extra order and line
 * checks reject states where nothing is picked or shipped yet, or where everything is already
 * picked. Reload does nothing here, so the in-memory detail is kept.
 */
using System;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.Outbound
{
    public class OutboundDetailPickSplit : OutboundDetailSplit
    {
        public OutboundDetailPickSplit(IWmsWorkContext unity) : base(unity)
        {
        }

        public override bool IsCompleted
        {
            get
            {
                return Detail.PICKED_QTY >= Detail.ORDER_QTY;
            }
        }

        protected override void CheckOrderStatus()
        {
            base.CheckOrderStatus();

            // Example: an order of 100 with 0 picked and 0 shipped fails here, while 60 picked
            // plus 40 shipped equals 100 and fails the next check.
            if (Order.TOTAL_PICKED_QTY + Order.TOTAL_SHIPPED_QTY == 0)
            {
                throw new BusinessException(C.R("Processor_Outbound_000003"));
            }
            if (Order.TOTAL_PICKED_QTY + Order.TOTAL_SHIPPED_QTY == Order.TOTAL_ORDER_QTY)
            {
                throw new BusinessException(C.R("Processor_Outbound_000004"));
            }
        }


        protected override decimal GetDetailQty()
        {
            // Null picked or shipped quantities count as zero.
            return Detail.PICKED_QTY.GetValueOrDefault() + Detail.SHIPPED_QTY.GetValueOrDefault();
        }


        protected override void CheckDetailStatus()
        {
            if (Detail.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled)
                || Detail.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
            {
                throw new BusinessException(string.Format("{0}[{1}]," + C.R("Processor_Outbound_000002"), Detail.SHIPPING_ORDER_ID, Detail.LINE_ID));
            }

            // Rejects a line already fully picked, even though CheckOrderStatus may pass for the
            // order as a whole.
            if (Detail.ORDER_QTY <= Detail.PICKED_QTY)
            {
                throw new BusinessException(C.R("Processor_Outbound_000004"));
            }

            // Fails only when both are exactly zero; a null value never equals 0 here, so it
            // passes.
            if (Detail.ALLOCATED_QTY == 0 && Detail.SHIPPED_QTY == 0)
            {
                throw new BusinessException(C.R("Processor_Outbound_000005"));
            }
        }

        protected override void Reload() { }
    }

}
