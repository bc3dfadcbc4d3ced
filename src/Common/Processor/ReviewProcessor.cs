/*
 * Reviews shipping orders in the warehouse outbound flow. It adds reviewed quantity onto the pick
 * lines of an order line, or takes it back, then rolls the change up to the order line, the order
 * and the review step of the order's process record. Init sets the order and clears the cached
 * data (order lines, pick lines, process rows, packing data), which each property then loads once
 * from the repository by order or packing id. Exceute reviews one line, Exceute(orderId) repeats
 * that for every line through SetProcessData, and Cancel and CancelAll reverse it; each path ends
 * with the line, order and process updates and a Commit.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.EntFrameworkEx.DBEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.InterfaceModel;
using SCM.WMS7.DTO.Res;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.EFEx.EntityClient;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service.Common.Processor
{
    public class SplitRDHOptions
    {
        public bool IsAttachOrgGUID { get; set; }
    }

    public class ReviewProcessor : OutboundProcessor, IOrderProcessor
    {
        /// <summary>
        /// Resolves the unit of work, repository and outbound helper from the context once. The
        /// warehouse configuration read here is reused for every line status calculation in
        /// UpdateDetail.
        /// </summary>
        public ReviewProcessor(IWmsWorkContext unity) : base(unity)
        {
            this._unity = unity;
            this._unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._outcommonmethod = unity.Resolve<OutboundCommonMethod>();
            this._whModel = CommonMethod.GetWh(unity);
        }

        private IWmsWorkContext _unity;
        private UnitOfWork<scmwmsContext> _unitofWork;
        private CrudRepositoryBase _repo;
        protected OutboundCommonMethod _outcommonmethod;
        private WHConfigQueryDTO _whModel;

        public shipping_order Order
        {
            get
            {
                return this._order;
            }
        }

        /// <summary>
        /// Identifies this processor as the review step; Description supplies its localized display
        /// text.
        /// </summary>
        protected override int Step
        {
            get { return OrderOptionStep.Review; }
        }

        protected override string Description
        {
            get { return Quantum.FrameWorkCore.WebUI.C.R("Processor_000096"); }
        }

        private List<shipping_order_detail> _details;

        /// <summary>
        /// Each cached property below loads on first read and keeps its result until Reset. They
        /// are keyed by the current order's id, so they must be read only after Init has set an
        /// order.
        /// </summary>
        public List<shipping_order_detail> Details
        {
            get
            {
                if (this._details == null)
                    this._details = this.GetDetails(this.Order.SHIPPING_ORDER_ID);

                return this._details;
            }
        }

        private List<shipping_pick_detail> _pickDetails;

        public List<shipping_pick_detail> PickDetails
        {
            get
            {
                if (this._pickDetails == null)
                    this._pickDetails = GetPickDetails(this.Order.SHIPPING_ORDER_ID);

                return this._pickDetails;
            }
        }

        private List<shipping_process_list> _allProcess;

        public List<shipping_process_list> AllProcess
        {
            get
            {
                if (this._allProcess == null)
                {
                    this._allProcess = GetShippingProcessList(Order.SHIPPING_ORDER_ID);
                }
                return _allProcess;
            }
        }

        private shipping_process _process;

        public shipping_process Process
        {
            get
            {
                if (this._process == null)
                {
                    this._process = GetShippingProcess(Order.SHIPPING_ORDER_ID);
                }
                return this._process;
            }
        }

        private shipping_packing _packingOrder;

        public shipping_packing PackingOrder
        {
            get
            {
                if (this._packingOrder == null)
                {
                    this._packingOrder = this.GetPackingOrder(this.Order.SHIPPING_ORDER_ID);
                }

                return this._packingOrder;
            }
        }

        private List<shipping_packing_detail> _packDetails;

        /// <summary>
        /// Keyed by the packing header's id, so reading this loads PackingOrder first.
        /// </summary>
        public List<shipping_packing_detail> PackDetails
        {
            get
            {
                if (this._packDetails == null)
                    this._packDetails = this.GetPackDetails(this.PackingOrder.SHIPPING_PACKING_ID);

                return this._packDetails;
            }
        }

        private List<shipping_packing_detail_list> _packDetailList;

        public List<shipping_packing_detail_list> PackDetailList
        {
            get
            {
                if (this._packDetailList == null)
                    this._packDetailList = this.GetPackDetailList(this.PackingOrder.SHIPPING_PACKING_ID);

                return this._packDetailList;
            }
        }
        #region 私有方法
        private shipping_order GetOrder(String shipingOrderId)
        {
            return this._repo.GetByID<shipping_order>(shipingOrderId);
        }

        private List<shipping_order_detail> GetDetails(String shippingOrderId)
        {
            return this._repo.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
        }

        private List<shipping_pick_detail> GetPickDetails(String shippingOrderId)
        {
            return this._repo.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId, true);
        }

        private shipping_packing GetPackingOrder(String shippingOrderId)
        {
            return this._repo.Get<shipping_packing>(n => n.SHIPPING_ORDER_ID == shippingOrderId);
        }

        private List<shipping_packing_detail> GetPackDetails(String shippingPackingId)
        {
            return this._repo.GetByQuery<shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == shippingPackingId, true);
        }

        private List<shipping_packing_detail_list> GetPackDetailList(String shippingPackingId)
        {
            return this._repo.GetByQuery<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == shippingPackingId, true);
        }

        /// <summary>
        /// Loads the single process header for the order, while GetShippingProcessList loads all
        /// its step rows; UpdateOrderProcess saves both.
        /// </summary>
        private shipping_process GetShippingProcess(String shippingOrderId)
        {
            return this._repo.Get<shipping_process>(n => n.ORDER_ID == shippingOrderId);
        }

        private List<shipping_process_list> GetShippingProcessList(String shippingOrderId)
        {
            return this._repo.GetByQuery<shipping_process_list>(n => n.ORDER_ID == shippingOrderId, true);
        }
        #endregion

        #region 公有方法

        /// <summary>
        /// If the lookup yields null, the other overload stores that null as the order and
        /// CheckExist rejects it later.
        /// </summary>
        public void Init(String shipingOrderId)
        {
            Init(GetOrder(shipingOrderId));
        }

        public void Init(shipping_order order)
        {
            // The cached data is reloaded only when there is no current order or a different order
            // id is given. A null order replaces the current order so the existence check sees it.
            if (this._order == null || order == null || order.SHIPPING_ORDER_ID != this._order.SHIPPING_ORDER_ID)
            {
                this._order = order;
                this.Reset();
            }
        }

        private decimal _reviewQty;

        /// <summary>
        /// Stores the amount that the next Exceute spreads over pick lines; Exceute and Cancel both
        /// lower it as pick lines absorb it.
        /// </summary>
        public void SetReviewQty(Decimal? reviewQty)
        {
            _reviewQty = CommonMethod.GetDecValue(reviewQty);
        }

        /// <summary>
        /// Drops every cached collection so the next property read reloads it for the current
        /// order.
        /// </summary>
        protected override void Reset()
        {
            this._details = null;
            this._pickDetails = null;
            this._allPickDetails = null;
            this._process = null;
            this._allProcess = null;
            this._packingOrder = null;
            this._packDetails = null;
            this._packDetailList = null;
        }
        #endregion

        #region 检查订单是否存在,或者已取消
        protected void CheckExist()
        {
            if (Order == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("AssetsManager_000018"));
            }
        }

        /// <summary>
        /// 取消时检查
        /// 1: 没有复核数量大于0的拣货明细则不准取消
        /// </summary>
        private void CheckCancelReview()
        {
            // A null REVIEWED_QTY compares false against zero, so such pick lines do not count as
            // reviewed.
            bool hasReview = PickDetails.Any(a => a.REVIEWED_QTY > 0);

            if (!hasReview)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_000097"));
            }
        }


        /// <summary>
        /// Callers pass the statuses they accept. Cancelled or closed orders fail first with their
        /// own message, whatever is passed. Otherwise an order whose status is not listed fails
        /// with a message that names, comma separated, the listed statuses for which HasProcess
        /// returns true. With no statuses passed, every open order fails.
        /// </summary>
        public void CheckOrderStatus(params Int32[] status)
        {
            if (this.Order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || this.Order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_ShippingOrderExtraProcessor_000002"));

            if (!status.Contains(this.Order.ORDER_STATUS_SC))
            {
                SysCodeSetting scs = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_STATUS, _unity);
                List<String> wrongStatus = new List<String>();

                foreach (int s in status)
                {
                    if (scs.HasProcess(s))
                        wrongStatus.Add(scs.GetDetailName(s.ToString()));
                }

                throw new BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Processor_ShippingOrderExtraProcessor_000003"), String.Join(",", wrongStatus)));
            }
        }

        #endregion

        #region 修改单据
        /// <summary>
        /// 修改明细单,其中检验数量与订单状态
        /// </summary>
        private void UpdateDetail()
        {
            // The line's reviewed quantity is rebuilt from scratch as the sum of
            // GetDetailReviewedQty over its pick lines (ORDER_LINE_ID matching LINE_ID). This
            // keeps it in step with the pick lines as just updated, rather than adding a delta.
            this.Detail.REVIEWED_QTY =
                 this.PickDetails.Where(w => w.ORDER_LINE_ID == this.Detail.LINE_ID)
                .Sum(s=>s.GetDetailReviewedQty(s.REVIEWED_QTY));

            // Throwing here happens before Commit is reached, so this call commits none of its
            // pick line changes. A negative total is clamped to zero only after this check.
            if (this.Detail.REVIEWED_QTY > this.Detail.PICKED_QTY)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Processor_000098"));
            }

            if (this.Detail.REVIEWED_QTY < 0)
                this.Detail.REVIEWED_QTY = 0;
            
            // The line status is computed after the quantity is set, because the helper receives
            // the updated Detail object.
            this.Detail.ORDER_STATUS_SC = this._outcommonmethod.GetShippingOrderDetailStatus(Detail.SHIPPING_ORDER_ID, Detail.LINE_ID, this._unity, Detail, wh: this._whModel);
         
            this._repo.Update(this.Detail);
        }

        /// <summary>
        /// 修改订单已复核量与订单状态
        /// </summary>
        private void UpdateOrder()
        {
            // The order total is summed from the cached Details list and clamped at zero. The
            // order status is then derived from the same list.
            this.Order.TOTAL_REVIEWED_QTY = this.Details.Sum(s => s.REVIEWED_QTY);
            if (this.Order.TOTAL_REVIEWED_QTY < 0)
                this.Order.TOTAL_REVIEWED_QTY = 0;

            this.Order.ORDER_STATUS_SC = this._outcommonmethod.GetShippingOrderStatus(Order.SHIPPING_ORDER_ID, this._unity, this.Details);

            this._repo.Update(this.Order);
        }

        /// <summary>
        /// Updates the process row for the Reviewed step from the new order status. Fully reviewed
        /// marks it complete, stamping the end time, and a start time only if none exists. Partly
        /// reviewed marks it in progress with a fresh start time. Any status at or below Picked
        /// resets it to new, with both times set to now. Other statuses leave the row's fields
        /// unchanged, but it is still saved. The header's operation flow is then recomputed from
        /// all process rows.
        /// </summary>
        private void UpdateOrderProcess()
        {
            int status = this.Order.ORDER_STATUS_SC;

            shipping_process_list sppProcess;
            sppProcess = AllProcess.Find(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);

            if (status == OrderStatus.Reviewed)
            {
                sppProcess.PROCESS_STATUS = ProcessStatus.Complete;
                sppProcess.EXECUTE_E_DATE = DateTime.Now;
                sppProcess.EXECUTE_B_DATE = !sppProcess.EXECUTE_B_DATE.HasValue ? DateTime.Now : sppProcess.EXECUTE_B_DATE;
            }

            else if (status == OrderStatus.PartReviewed)
            {
                sppProcess.PROCESS_STATUS = ProcessStatus.Processing;
                sppProcess.EXECUTE_B_DATE = DateTime.Now;
            }
            else if (status <= OrderStatus.Picked)
            {
                sppProcess.PROCESS_STATUS = ProcessStatus.New;
                sppProcess.EXECUTE_B_DATE = DateTime.Now;
                sppProcess.EXECUTE_E_DATE = DateTime.Now;
            }
            _repo.Update(sppProcess);
            Process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Order.SHIPPING_ORDER_ID, Process.ORDER_OPERATION_FLOW, AllProcess, "OT");
            _repo.Update(Process);
        }
        #endregion
        #region 执行复核操作
        /// <summary>
        /// 订单复核取消 复核数量可为负数
        /// </summary>
        /// <param name="pickDetails"></param>
        public void Cancel(List<shipping_pick_detail> pickDetails)
        {
            
            // An empty list returns before the existence and status checks and without committing;
            // CancelAll relies on this when nothing on the line is reviewed.
            if (pickDetails.Count == 0)
                return;

            CheckExist();
            // IsForward is set before the status check, which receives it; Cancel uses true and
            // Exceute uses false.
            IsForward = true;
            CheckShippingOrderStatus(IsForward);
            // The running amount starts as the sum of the given lines' reviewed quantities. Each
            // line either consumes its own quantity from it or, when the remainder is not larger,
            // takes the remainder and zeroes it, which ends the loop after the save. Example: with
            // reviewed 3 and 5, the total 8 drops to 5 on the first line and reaches 0 on the
            // second.
            SetReviewQty(pickDetails.Sum(s => s.REVIEWED_QTY));
            foreach (shipping_pick_detail pd in pickDetails)
            {
                if (_reviewQty > pd.REVIEWED_QTY.Value)
                {
                    _reviewQty = CommonMethod.GetDecReduce(_reviewQty, pd.REVIEWED_QTY.Value);
                }
                else
                {
                    pd.REVIEWED_QTY = _reviewQty;
                    _reviewQty = 0;
                }           

                // GetDecReduce receives the line's reviewed quantity as both operands, and the
                // result is clamped at zero. The status is then recalculated from the new value
                // before saving.
                pd.REVIEWED_QTY = CommonMethod.GetDecReduce(pd.REVIEWED_QTY, pd.REVIEWED_QTY);

                if (pd.REVIEWED_QTY < 0)
                    pd.REVIEWED_QTY = 0;

                pd.ORDER_STATUS_SC = this._outcommonmethod.GetShippingPickdetailStatus(pd.PICK_ID, this._unity, pd);
                

                _repo.Update(pd);
                if (_reviewQty == 0)
                {
                    break;
                }
            }            

            // Roll-up order matters. The line total is rebuilt from pick lines, the order total
            // from lines, and the process step from the order status, so each step reads what the
            // previous one wrote. One Commit then saves all of it.
            UpdateDetail();
            UpdateOrder();
            UpdateOrderProcess();
            this._unitofWork.Commit();
        }

        /// <summary>
        /// Deletes the order's packing rows by packing header id, in this order: detail list, then
        /// detail, then header. The deletes run through the unit of work, and nothing is committed
        /// here.
        /// </summary>
        public void CancelPacking()
        {
            CommonMethod.ExecuteDeleteSqlCommand(this._unitofWork, "SHIPPING_PACKING_DETAIL_LIST", "SHIPPING_PACKING_ID", this.PackingOrder.SHIPPING_PACKING_ID);
            CommonMethod.ExecuteDeleteSqlCommand(this._unitofWork, "SHIPPING_PACKING_DETAIL", "SHIPPING_PACKING_ID", this.PackingOrder.SHIPPING_PACKING_ID);
            CommonMethod.ExecuteDeleteSqlCommand(this._unitofWork, "SHIPPING_PACKING", "SHIPPING_PACKING_ID", this.PackingOrder.SHIPPING_PACKING_ID);
        }

        /// <summary>
        /// 订单复核：SetReviewQty 的数量依次加到当前明细行已拣未复核的拣货明细上（Cancel 的正向）
        /// </summary>
        public override void Exceute()
        {
            CheckExist();
            IsForward = false;
            CheckShippingOrderStatus(IsForward);
            // Only pick lines of the current order line are filled, in list order. Each takes up
            // to its unreviewed remainder (picked less reviewed), and the rest carries on to the
            // next. Example: remainders 2 and 6 with 5 to review give 2 to the first line and 3 to
            // the second, leaving 0, so a third line is not touched.
            foreach (shipping_pick_detail pd in this.PickDetails.Where(w => w.ORDER_LINE_ID == Detail.LINE_ID))
            {
                // Stops once the amount is used up. A zero or negative amount changes no pick
                // line, though the roll-up and Commit below still run.
                if (_reviewQty <= 0)
                {
                    break;
                }
                decimal canReviewQty = CommonMethod.GetDecReduce(pd.PICKED_QTY, pd.REVIEWED_QTY);
                // Fully reviewed or over-reviewed pick lines are skipped.
                if (canReviewQty <= 0)
                {
                    continue;
                }
                decimal qty = Math.Min(canReviewQty, _reviewQty);
                pd.REVIEWED_QTY = CommonMethod.GetDecPlus(pd.REVIEWED_QTY, qty);
                _reviewQty = CommonMethod.GetDecReduce(_reviewQty, qty);
                pd.ORDER_STATUS_SC = this._outcommonmethod.GetShippingPickdetailStatus(pd.PICK_ID, this._unity, pd);
                _repo.Update(pd);
            }
            // Any amount still left after the loop stays unused in _reviewQty. UpdateDetail then
            // checks the rebuilt total against PICKED_QTY.
            UpdateDetail();
            UpdateOrderInfo();
            this._unitofWork.Commit();
        }

        /// <summary>
        /// 整单复核：每个明细行复核其全部已拣未复核数量
        /// </summary>
        public void Exceute(string orderId)
        {
            // Reviews the whole order one line at a time, iterating a copy of the cached lines.
            // Each line's amount is the sum of its pick lines' unreviewed remainders, so every
            // line is reviewed in full. Each line's Exceute commits on its own, so if a later line
            // throws, the earlier lines have already been committed.
            Init(orderId);
            CheckExist();
            foreach (shipping_order_detail detail in this.Details.ToList())
            {
                SetProcessData(detail);
                SetReviewQty(this.PickDetails.Where(w => w.ORDER_LINE_ID == detail.LINE_ID).Sum(s => CommonMethod.GetDecReduce(s.PICKED_QTY, s.REVIEWED_QTY)));
                Exceute();
            }
        }

        /// <summary>
        /// 修改订单已复核量、状态与复核流程
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            // The same roll-up that Cancel runs after UpdateDetail, used here by the forward path.
            UpdateOrder();
            UpdateOrderProcess();
        }

        /// <summary>
        /// 取消所有已复核
        /// </summary>
        public override void CancelAll()
        {            
            // Selects the reviewed or partly reviewed pick lines of the current order line and
            // cancels them as one batch.
            Cancel(this.PickDetails.Where(w => w.SHIPPING_ORDER_ID == Detail.SHIPPING_ORDER_ID 
                && w.ORDER_LINE_ID == Detail.LINE_ID
                && (w.ORDER_STATUS_SC == OrderStatus.PartReviewed || w.ORDER_STATUS_SC == OrderStatus.Reviewed)).ToList());
        }
        #endregion
    }
}
