/*
 * Cancels a receipt that is still New and has no source warehouse. Processor validates the header,
 * then marks every receipt_detail row of the receipt Cancelled in one batch update stamped with
 * the login user and current time. UpdateOrderInfo records the cancellation reason and who
 * cancelled, reading both from the options when they are a ReceiptCancelProcessOptions.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonLibrary;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Function;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;

namespace SCM.WMS7.Service.Common.Processor.OrderProcessor
{
    /// <summary>
    /// 入库单取消参数
    /// </summary>
    public class ReceiptCancelProcessOptions : ReceiptOptions
    {
        /// <summary>
        /// 作废原因
        /// </summary>
        public string CancelReason { get; set; }
        /// <summary>
        /// 作废人
        /// </summary>
        public string CancelUserId { get; set; }
    }

    public class ReceiptCancelProcessor : InboundFlowDirectionAbstratorProcessor
    {
        public ReceiptCancelProcessor(IWmsWorkContext? unity) : base(unity)
        {
        }
        /// <summary>
        /// Null when Options is of another type, in which case no reason is written and the
        /// cancelling user falls back to the login user.
        /// </summary>
        private ReceiptCancelProcessOptions? CancelOptions => Options as ReceiptCancelProcessOptions;

        public override int Step
        {
            get { return CommonStatus.Cancelled; }
        }

        public override string Description
        {
            get { return C.R("取消"); }

        }
        protected override bool IsInCompleted => false;

        protected override void Reset()
        {
            base.Reset();
            IsProcessIgnoreStatus = true;
        }

        protected override void Processor()
        {
            // Both checks run before any update, so a rejected receipt leaves its details
            // unchanged.
            CheckNewStatus();
            CheckIntransitOrder();

            //作废入库单
            var Qm = new QueryModel();
            // Rows are matched only by RECEIPT_ID, so all lines of the receipt are cancelled
            // regardless of their own status.
            Qm.Items.Add(new ConditionItem() { Field = "RECEIPT_ID", Value = Order.RECEIPT_ID });
            string? userId = UserContext.GetLoginUser()?.UserID;
            unitofWorkWrap.BatchUpdate<receipt_detail>(Qm,
                n => new receipt_detail()
                {
                    RECEIPT_STATUS_SC = CommonStatus.Cancelled,
                    UPDATED_BY = userId,
                    UPDATED_DATE = DateTime.Now
                });
        }

        /// <summary>
        /// 非开放状态，不能作废
        /// </summary>
        private void CheckNewStatus()
        {
            if (Order.RECEIPT_STATUS_SC != ReceiptStatus.New)
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000096"));
            }
        }

        /// <summary>
        /// 电商退货在途入库单不允许作废
        /// </summary>
        private void CheckIntransitOrder()
        {
            // Any non-empty FROM_WH_ID blocks cancellation.
            if (!string.IsNullOrEmpty(Order.FROM_WH_ID))
            {
                throw new BusinessException(Order.RECEIPT_ID + C.R("InboundInfoService_000091"));
            }
        }

        protected override void UpdateOrderInfo()
        {
            base.UpdateOrderInfo();

            // An empty reason leaves any existing ORDER_CANCELLATION_REASON in place; an empty
            // CancelUserId falls back to the login user, which may itself be null.
            if (!string.IsNullOrEmpty(CancelOptions?.CancelReason))
            {
                Order.ORDER_CANCELLATION_REASON = CancelOptions?.CancelReason;
            }
            Order.ORDER_CANCELLED_BY = !string.IsNullOrEmpty(CancelOptions?.CancelUserId) ? CancelOptions?.CancelUserId : UserContext.GetLoginUser()?.UserID;
        }

        protected override void UpdateOrderUdf()
        {
        }
    }
}
