/*
 * Carries out the review step of an outbound order line, and its cancellation, on the line's pick
 * details. The picks field maps each pick detail to the quantity handled in this run. A caller
 * fills it through SetProcessData; while it is still null, Process, CancelProcess and
 * CancelSerialProcess load it from the line's picks. Process and CancelProcess validate the map,
 * then add or subtract each quantity on that pick's reviewed quantity and status. The
 * UpdateDetailInfo and UpdateOrderInfo overrides apply the summed DetailReviewQty to the line and
 * order totals. Reset clears both cached fields, so a reused instance starts again from an unset
 * pick map.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.BLL;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.DetailProcessor
{
    /// <summary>
    /// 复核处理器
    /// </summary>
    public partial class ReviewProcessor : OutboundDetailAbstractProcessor
    {
        /// <summary>
        /// Cached run total, computed on the first read of DetailReviewQty; null means it is not
        /// computed yet.
        /// </summary>
        private decimal? detailReviewQty;
        /// <summary>
        /// Maps each pick detail to the quantity reviewed or cancelled in this run; while it is
        /// null, Process and the cancel methods load it from the line's picks.
        /// </summary>
        private Dictionary<shipping_pick_detail, decimal> picks;

        public ReviewProcessor(Quantum.Framework.IWmsWorkContext unity)
            : base(unity)
        {
        }

        public override void Init(shipping_order_detail detail)
        {
            base.Init(detail);
        }

        protected override void Reset()
        {
            base.Reset();
            this.detailReviewQty = null;
            this.picks = null;
        }

        public override int Step
        {
            get
            {
                return OrderOptionStep.Review;
            }
        }

        public override string Description
        {
            get
            {
                return C.R("复核");
            }
        }

        public decimal DetailReviewQty
        {
            get
            {
                if (!this.detailReviewQty.HasValue)
                {
                    // Each pick's quantity goes through that pick's GetDetailQty before summing.
                    // If this is read while picks is null, 0 is cached and kept until Reset, so
                    // the map must be set before the first read.
                    this.detailReviewQty = this.picks == null ? 0 : this.picks.Sum(n => n.Key.GetDetailQty(n.Value));
                }
                return this.detailReviewQty.Value;
            }
        }

        protected override void UpdateDetailInfo()
        {
            // Reviewing adds the run total to the line's reviewed quantity and cancelling
            // subtracts it; a null quantity stays null either way.
            if (this.IsForward)
            {
                var tmp = this.Detail.REVIEWED_QTY;
                var qty = this.DetailReviewQty;
                this.Detail.REVIEWED_QTY = tmp == null ? (decimal?)null : tmp + qty;
            }
            else
            {
                var tmp = this.Detail.REVIEWED_QTY;
                var qty = this.DetailReviewQty;
                this.Detail.REVIEWED_QTY = tmp == null ? (decimal?)null : tmp - qty;
            }
        }

        protected override void UpdateOrderInfo()
        {
            var totalQty = this.DetailReviewQty;
            this.UpdateOrderInfo(totalQty);
        }

        /// <summary>
        /// 订单批量复核量
        /// </summary>
        /// <param name="totalQty"></param>
        public void UpdateOrderInfo(decimal totalQty = 0)
        {
            // With a unit-of-work wrapper, both directions go through a SQL increment on the order
            // row instead of the loaded entity. Cancelling passes the negated total with the "+"
            // operator, so 5 becomes -5.
            if (this.IsForward || this._unitOfWorkWrap != null)
            {
                if (this._unitOfWorkWrap != null)
                {

                    var dict = new Dictionary<string, decimal>
                    {
                        {"TOTAL_REVIEWED_QTY", IsForward?totalQty:decimal.MinusOne*totalQty}
                    };
                    CommonMethod.ExecuteUpdateQtySqlCommand(this._unitofWork, "shipping_order", dict, new Dictionary<string, string>
                    {
                        {"SHIPPING_ORDER_ID",this.Order.SHIPPING_ORDER_ID}
                    }, "+", this._unitOfWorkWrap.ExecuteSql);
                }
                else
                {
                    var tmp = this.Order.TOTAL_REVIEWED_QTY;
                    // Reviewing without a wrapper adds to the tracked order entity; a null total
                    // stays null.
                    this.Order.TOTAL_REVIEWED_QTY = tmp == null ? (decimal?)null : tmp + totalQty;
                }
            }
            else
            {
                var tmp = this.Order.TOTAL_REVIEWED_QTY;
                // Without a unit-of-work wrapper, cancelling subtracts from the tracked entity.
                this.Order.TOTAL_REVIEWED_QTY = tmp == null ? (decimal?)null : tmp - totalQty;
            }

        }

        protected override void Process()
        {
            this.CheckExist();

            //检测单据状态
            this.CheckShippingOrderStatus(false);
            // A map given by the caller is kept; otherwise every pick of the line whose picked
            // quantity exceeds its reviewed quantity is reviewed in full.
            if (this.picks == null)
            {
                this.SetAllProcessData();
            }

            // Validation runs before any pick is changed, so a rejected run leaves all picks as
            // they were.
            this.CheckReviewedQty();

            this.CheckShippingRule();

            foreach (var pick in this.picks.Keys)
            {
                var reviewedQty = pick.REVIEWED_QTY;
                var reViewingNew = this.picks[pick];
                //复核数量
                pick.REVIEWED_QTY = reviewedQty == null ? (decimal?)null : reviewedQty + reViewingNew;
                //拣货单状态
                pick.ORDER_STATUS_SC = pick.REVIEWED_QTY < pick.PICKED_QTY && pick.REVIEWED_QTY != null && pick.PICKED_QTY != null ? OrderStatus.PartReviewed : OrderStatus.Reviewed;
                //复核人
                pick.REVIEWER = this.LoginUser.UserID;
                //复核时间
                pick.REVIEW_TIME = DateTime.Now;
                //自动填充数据
                this.AutoFillModelData(pick);
            }
        }

        protected override void CancelSerialProcess()
        {
            // Nothing happens when no serial numbers were given.
            if (this._serialNos == null)
            {
                return;
            }

            this._shippingSerialService.SetOptions(this._serialOptions);
            this._shippingSerialService.SetProcessData(this.Detail.SHIPPING_ORDER_ID, this.Order.OWNER_ID, this.Detail.SKU_ID, false, false);
            this._shippingSerialService.CancelScanSerial(this._serialNos, "Y");



            if (this.picks == null)
            {
                // The serial-related quantity is read after the scan is cancelled and compared
                // with the summed quantities of the line's reviewed picks, which SetProcessData
                // loads here; a mismatch throws. When picks was already set, no comparison is
                // made.
                var pickingQty = this._shippingSerialService.GetSerialRelatedOrderQty();
                this.SetProcessData();
                if (pickingQty != this.picks.Sum(n => n.Value))
                {
                    throw new BusinessException(C.R("待发货序列号数量不等于总复核量"));
                }
            }
        }

        /// <summary>
        /// 本行全部可复核的拣货: 已拣未复核的拣货, 数量为拣货量减复核量
        /// </summary>
        public void SetAllProcessData()
        {
            // Example: picked 10 and reviewed 4 gives an entry of 6. A pick with nothing left to
            // review is left out, and null quantities count as 0.
            this.picks = RelatedData.GetPicks(n => n.ORDER_LINE_ID == Detail.LINE_ID && (n.PICKED_QTY ?? 0) - (n.REVIEWED_QTY ?? 0) > 0)
                .ToDictionary(n => n, n => (n.PICKED_QTY ?? 0) - (n.REVIEWED_QTY ?? 0));
        }

        /// <summary>
        /// 未给出拣货时的处理数据: 复核时为本行可复核的拣货(SetAllProcessData), 取消复核时为本行已复核的拣货, 数量为复核量
        /// </summary>
        public void SetProcessData()
        {
            if (this.IsForward)
            {
                this.SetAllProcessData();
                return;
            }
            // Cancelling without a given map undoes all review on the line: each pick with a
            // positive reviewed quantity maps to that whole quantity.
            this.picks = RelatedData.GetPicks(n => n.ORDER_LINE_ID == Detail.LINE_ID && (n.REVIEWED_QTY ?? 0) > 0)
                .ToDictionary(n => n, n => n.REVIEWED_QTY ?? 0);
        }

        /// <summary>
        /// 复核的时候，以拣货详情为单位
        /// </summary>
        /// <param name="data"></param>
        public void SetProcessData(Dictionary<shipping_pick_detail, decimal> data)
        {
            this.picks = data;
        }

        /// <summary>
        /// 取消复核，以拣货详情为单位
        /// </summary>
        protected override void CancelProcess()
        {
            if (this.picks == null)
            {
                this.SetProcessData();
            }
            // The check runs after the map is loaded, so an empty load is rejected too.
            this.CheckCancelQty();

            foreach (var pick in this.picks.Keys)
            {


                var reviewedQty = pick.REVIEWED_QTY;
                var pickingNew = this.picks[pick];
                //复核数量
                pick.REVIEWED_QTY = reviewedQty == null ? (decimal?)null : reviewedQty - pickingNew;
                //拣货单状态
                pick.ORDER_STATUS_SC = (pick.REVIEWED_QTY > 0) ? OrderStatus.PartReviewed : ((pick.ALLOCATED_QTY == 0) ? OrderStatus.Picked : OrderStatus.PartPicked);
                //复核人
                if (pick.REVIEWED_QTY == 0)
                {
                    pick.REVIEWER = null;
                    //复核时间
                    pick.REVIEW_TIME = null;
                    //复核时间
                    pick.D_REVIEWED_DATE = null;
                    pick.D_REVIEWED_BY = null;
                }
                //自动填充数据
                this.AutoFillModelData(pick);


            }
        }


        private void CheckReviewedQty()
        {
            // A null or empty map is rejected before any pick is touched.
            if (this.picks == null || this.picks.Count == 0)
            {
                throw new BusinessException(C.R("没有需要复核的数据"));
            }

            // Each pick's review must stay within its picked quantity: picked 10 and reviewed 4
            // allows at most 6.
            if (this.picks.Any(n => (n.Key.PICKED_QTY - n.Key.REVIEWED_QTY - n.Value) < 0))
            {
                throw new BusinessException(C.R("复核数量大于拣货数量"));
            }
        }

        private void CheckShippingRule()
        {
            // A non-empty message from the shipping rule check for the review step stops the run.
            if (this._outcommonmethod.ShippingRuleCheck(this.Detail, "Review", this.Unity) is string msg && !string.IsNullOrEmpty(msg))
            {
                throw new BusinessException(msg);
            }
        }


        /// <summary>
        /// 检查复核数量
        /// </summary>
        private void CheckCancelQty()
        {
            // Checks that something is being cancelled and that no quantity exceeds the pick's
            // reviewed amount.
            if (this.picks == null || this.picks.Count == 0)
            {
                throw new BusinessException(C.R("复核数量必须大于0"));
            }
            if (this.picks.Any(n => (n.Key.REVIEWED_QTY - n.Value) < 0))
            {
                throw new BusinessException(C.R("取消复核数量大于已复核数量"));
            }
        }

        /// <summary>
        /// 获取复核单详情处理状态
        /// </summary>
        /// <returns></returns>
        protected override int GetProcessStatus()
        {
            // Example with order quantity 10: reviewed 0 gives New and 3 gives Processing.
            // Reviewed 10 or more gives Complete when reviewing but New when cancelling.
            if (this.Detail.REVIEWED_QTY == 0)
            {
                return ProcessStatus.New;
            }
            else if (this.Detail.REVIEWED_QTY >= this.Detail.ORDER_QTY)
            {
                return this.IsForward ? ProcessStatus.Complete : ProcessStatus.New;
            }
            else
            {
                return ProcessStatus.Processing;
            }
        }

        protected override int GetPreviousProcessStatus()
        {
            // The previous step is picking, so its status follows the line's picked quantity
            // against the order quantity.
            if (this.Detail.PICKED_QTY >= this.Detail.ORDER_QTY)
            {
                return ProcessStatus.Complete;
            }
            else
            {
                return ProcessStatus.Processing;
            }
        }
    }
}
