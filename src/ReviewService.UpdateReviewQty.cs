/*
 * Applies a review quantity to the pick lines of one shipping order. In the Picked mode it backs
 * previously reviewed units out instead of adding them. UpdateReviewQtyAndStatus selects pick
 * lines, spreads the quantity over them in list order, and for each one calls
 * UpdateOrderReviewQty, which adds the amount through SQL to the pick line, the order line and the
 * order header. After each increment the entities are reloaded, clamped and re-statused. Once the
 * loop ends, the line, order and review-step statuses and the operation flow are recomputed, the
 * unit of work is committed, and only then is wave status updated.
 */
#region using Namespace

using System;
using System.Collections.Generic;
using System.Linq;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Common;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.PermissionDataFilter;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Review;

#endregion

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        ///     根据复核数量更新复核数量及订单复核状态
        /// </summary>
        /// <param name="Id">出货单</param>
        /// <param name="pickid">拣货单</param>
        /// <param name="reviewQty">复核数量</param>
        /// <param name="unity"></param>
        /// <param name="reviewStatus">是否拒绝复核 默认正常复核为40</param>
        /// <param name="wh"></param>
        private shipping_order_detail UpdateReviewQtyAndStatus(string Id, string pickid, decimal reviewQty,
            IWmsWorkContext unity = null,
            int reviewStatus = OrderStatus.Reviewed, WHConfigQueryDTO wh = null, decimal orderlineid = 0)
        {
            // Without a passed context one is built from the warehouse config; wh goes by ref, so
            // it may be filled in here.
            if (unity == null) unity = UnityTool.GetUnityContainer(ref wh);
            var curLoginUser = UserContext.GetLoginUser();
            var _unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var _repositoryBase = unity.Resolve<CrudRepositoryBase>();
            var _outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var order =
                _repositoryBase.GetByID<shipping_order>(Id);
            var orderDetailDataAllLine =
                _repositoryBase.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == Id);
            List<shipping_pick_detail> data;
            // Order-line lookup applies only when pickid is empty and orderlineid is positive;
            // every other case queries by PICK_ID, even with an empty pickid.
            if (string.IsNullOrEmpty(pickid) && orderlineid > 0)
            {
                //根据出货单取分配，按订单item明细先进先出分配
                data =
                    _repositoryBase.GetByQuery<shipping_pick_detail>(q =>
                        q.SHIPPING_ORDER_ID == Id && q.ORDER_LINE_ID == orderlineid);
            }
            else
            {
                data =
                    _repositoryBase.GetByQuery<shipping_pick_detail>(q =>
                        q.PICK_ID == pickid);
            }

            // With no pick lines nothing is written or committed, and the caller gets null.
            if (data == null || !data.Any())
            {
                return null;
            }

            // In Picked mode a zero quantity means undo all of it. For example, pick lines
            // reviewed 3 and 2 give reviewQty 5.
            if (reviewStatus == OrderStatus.Picked && reviewQty == 0)
            {
                reviewQty = data.Sum(s => s.REVIEWED_QTY).GetValueOrDefault();
            }

            // The order line comes from the first pick line, and every increment in the loop is
            // booked against that one line.
            orderlineid = data.First().ORDER_LINE_ID.Value;
            var orderLine = orderDetailDataAllLine.FirstOrDefault(q => q.LINE_ID == orderlineid);
            // Closed or cancelled lines are returned untouched, with nothing updated.
            if (new[] {CommonStatus.Closed, CommonStatus.Cancelled}.Contains(orderLine.ORDER_STATUS_SC))
                return orderLine;
            // Undo is skipped while the line is still below part-reviewed status.
            if (reviewStatus == OrderStatus.Picked && orderLine.ORDER_STATUS_SC < OrderStatus.PartReviewed) return orderLine;
            foreach (shipping_pick_detail detail in data)
            {
                if (reviewStatus == OrderStatus.Picked)
                {
                    // Undo path: each pick line gives back at most what it has reviewed. With
                    // reviewQty 5 and 3 reviewed, 3 is removed here and 2 carries on. With
                    // reviewQty 2, only 2 is removed and reviewQty drops to 0.
                    decimal currentReview = detail.REVIEWED_QTY.Value;
                    if (reviewQty > currentReview)
                    {
                        reviewQty =
                            CommonMethod.GetDecReduce(
                                Convert.ToDecimal(reviewQty),
                                Convert.ToDecimal(currentReview));
                    }
                    else
                    {
                        currentReview = reviewQty;
                        reviewQty = 0;
                    }

                    // Negating the amount makes the additive "+" updates subtract.
                    UpdateOrderReviewQty(_unitofWork, orderLine, detail, currentReview * -1M);
                }
                else
                {
                    // Review path: a pick line's free room is picked minus reviewed, and full
                    // lines are skipped. With picked 10, reviewed 4 and reviewQty 8, 6 goes here
                    // and 2 carries on.
                    decimal currentReview
                        =
                        CommonMethod.GetDecReduce(
                            detail.PICKED_QTY,
                            detail.REVIEWED_QTY);
                    if (currentReview == 0) continue;
                    if (reviewQty > currentReview)
                    {
                        reviewQty =
                            CommonMethod.GetDecReduce(
                                Convert.ToDecimal(reviewQty),
                                Convert.ToDecimal(currentReview));
                    }
                    else
                    {
                        currentReview = reviewQty;
                        reviewQty = 0;
                    }

                    UpdateOrderReviewQty(_unitofWork, orderLine, detail, currentReview);
                }

                // The increments ran as SQL rather than through these tracked entities, so
                // reloading is what lets the checks below see current quantities.
                _repositoryBase.Reload(order);
                _repositoryBase.Reload(orderLine);
                _repositoryBase.Reload(detail);

                // Reviewing more than was picked on the line aborts before anything is committed.
                if (orderLine.REVIEWED_QTY > orderLine.PICKED_QTY)
                    throw new BusinessException(C.R("ReviewService_000039"));

                // Negative totals left by an undo are floored to zero on the tracked entities; the
                // commit saves them.
                if (detail.REVIEWED_QTY < 0)
                    detail.REVIEWED_QTY = 0;

                if (orderLine.REVIEWED_QTY < 0)
                    orderLine.REVIEWED_QTY = 0;

                if (order.TOTAL_REVIEWED_QTY < 0)
                    order.TOTAL_REVIEWED_QTY = 0;

                // A pick line at zero reviewed loses its reviewer and review dates, while any
                // positive quantity stamps the current user and time.
                if (detail.REVIEWED_QTY == 0)
                {
                    detail.REVIEW_TIME = null;
                    detail.REVIEWER = null;
                    detail.D_REVIEWED_DATE = null;
                    detail.D_REVIEWED_BY = null;
                }
                else if (detail.REVIEWED_QTY > 0)
                {
                    detail.REVIEW_TIME = DateTime.Now;
                    detail.REVIEWER = curLoginUser.UserID;
                }

                // Pick line status is recomputed right after its own quantities change.
                detail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingPickdetailStatus(detail.PICK_ID, unity, detail);
                // The loop stops once the whole quantity is placed; if pick lines run out first,
                // the rest is not applied.
                if (reviewQty == 0) break;
            }

            // Line status is computed from the reloaded line, and order status from the line list
            // loaded at the start.
            orderLine.ORDER_STATUS_SC =
                _outboundCommonMethod.GetShippingOrderDetailStatus(orderLine.SHIPPING_ORDER_ID, orderLine.LINE_ID, unity, orderLine,
                    wh);
            order.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, unity,
                orderDetailDataAllLine);
            // reviewStatus is reused to hold the resulting order status, which picks the
            // process-step branch below.
            reviewStatus = order.ORDER_STATUS_SC;
            List<shipping_process_list> psl =
                _repositoryBase.GetByQuery<shipping_process_list>(d => d.ORDER_ID == Id)
                    .OrderBy(o => o.SEQ_NO)
                    .ToList();

            // Only the step whose operation step is Reviewed is changed.
            shipping_process_list processList = psl.Find(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);
            // Fully reviewed: the step completes and its end time is set, a start time already
            // present is kept, and the order is removed from BarCodeSingle.
            if (reviewStatus == OrderStatus.Reviewed)
            {
                processList.PROCESS_STATUS = ProcessStatus.Complete;
                processList.EXECUTE_E_DATE = DateTime.Now;
                processList.EXECUTE_B_DATE = !processList.EXECUTE_B_DATE.HasValue
                    ? System.DateTime.Now
                    : processList.EXECUTE_B_DATE;
                BarCodeSingle.GetInstance().RemoveOrder(Id);
            }
            else if (reviewStatus == OrderStatus.PartReviewed)
            {
                processList.PROCESS_STATUS = ProcessStatus.Processing;
                processList.EXECUTE_B_DATE = DateTime.Now;
            }
            else if (reviewStatus <= OrderStatus.Picked)  //修改小于等于的情况存在0的情况，从而导致EXECUTE_B_DATE被修改为空
            {
                // Any status at or below Picked, including 0, resets the step to New, with both
                // times set to now.
                processList.PROCESS_STATUS = ProcessStatus.New;
                processList.EXECUTE_B_DATE = System.DateTime.Now;
                processList.EXECUTE_E_DATE = DateTime.Now;
            }

            // The operation flow is rebuilt from the process list ordered by SEQ_NO.
            var shippingProcess = WorkContextExtensions.CR(unity, _shippingProcessCrud).GetByID(Id);
            shippingProcess.ORDER_OPERATION_FLOW =
                CommonMethod.GetOperationFlowStatus(Id, shippingProcess.ORDER_OPERATION_FLOW, psl, "OT", false);

            // One commit saves the clamped quantities, reviewer fields, statuses and process-step
            // changes made on tracked entities.
            _unitofWork.Commit(true);

            // Wave status is updated only after the commit.
            _outboundCommonMethod.UpdateWaveStatus(Id, "", null, unity, true);

            return orderLine;
        }

        /// <summary>
        /// 更新分配qty
        /// </summary>
        /// <param name="_unitofWork"></param>
        /// <param name="_Detail"></param>
        /// <param name="totalReviewQty">工作量</param>
        private void UpdateOrderReviewQty(UnitOfWork<scmwmsContext> _unitofWork, shipping_order_detail _Detail,
            shipping_pick_detail _Pick_Detail
            , decimal totalReviewQty)
        {
            //根据工作量，转成对应的basic单位
            decimal basicReviewQty = ShippingPickDetailExtensions.GetDetailQty(_Pick_Detail, totalReviewQty);
            // The pick line is increased by the quantity as given. The order line and header get
            // basicReviewQty from GetDetailQty. A negative amount subtracts.
            var updateObj = new Dictionary<string, decimal>
            {
                {"REVIEWED_QTY", totalReviewQty}
            };
            // The pick line update is keyed by PICK_ID alone.
            var update = CommonMethod.ExecuteUpdateQtySqlCommand(_unitofWork,
              nameof(shipping_pick_detail),
              updateObj,
              new Dictionary<string, string>() { { nameof(shipping_pick_detail.PICK_ID), _Pick_Detail.PICK_ID } },
              "+", null, null, null);

            // The same dictionary is reused with the basic quantity for the order line, keyed by
            // order id and line id.
            updateObj["REVIEWED_QTY"] = basicReviewQty;
            update = CommonMethod.ExecuteUpdateQtySqlCommand(_unitofWork,
              nameof(shipping_order_detail),
              updateObj,
              new Dictionary<string, string>()
              {
            {nameof(shipping_order_detail.SHIPPING_ORDER_ID), _Detail.SHIPPING_ORDER_ID},
            {nameof(shipping_order_detail.LINE_ID), _Detail.LINE_ID.ToString()}
              },
              "+", null, null, null);

            // The header column is TOTAL_REVIEWED_QTY, so a new dictionary is built for it.
            updateObj = new Dictionary<string, decimal>
      {
        {"TOTAL_REVIEWED_QTY", basicReviewQty}
      };
            update = CommonMethod.ExecuteUpdateQtySqlCommand(_unitofWork,
              nameof(shipping_order),
              updateObj,
              new Dictionary<string, string>()
              {{nameof(shipping_order.SHIPPING_ORDER_ID), _Detail.SHIPPING_ORDER_ID}},
              "+", null, null, null);
        }
    }
}
