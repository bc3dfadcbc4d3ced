/*
 * Cancels the review of chosen packed rows in one shipping order and rolls back every total that
 * depended on them. The order's status is checked first. All carton, packing, order-line and pick
 * rows of the order are then loaded once and matched in memory, so a change made while handling
 * one row is seen by later rows that share the same carton or packing. Inside one database
 * transaction, each submitted row lowers or deletes its list row, its carton row and its packing
 * header. It then returns the cancelled quantity to the pick rows of the same SKU. Any exception
 * rolls the whole batch back and is rethrown as a BusinessException carrying only the message.
 */
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.Log;
using System.Linq.Expressions;
using SCM.RoleManage;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Contract;
using SCM.WMS7.Service.Customs;

namespace SCM.WMS7.Service
{
    public partial class ReviewService : BaseService, IReviewService
    {
        /// <summary>
        /// 取消复核
        /// </summary>
        /// <param name="packingDetailList"></param>
        /// <param name="shippingOrderId"></param>
        /// <exception cref="BusinessException"></exception>
        public void CancelReview(List<ShippingPackingDetailListEditDTO> packingDetailList, string shippingOrderId)
        {
            #region 取消某个箱子的复核
            // Each carton whose quantity drops to zero lowers the packing's TOTAL_CARTON_COUNT by
            // exactly this one.
            decimal cartonCount = 1;
            WHConfigQueryDTO whConfigQueryDTO = null;
            // GetUnityContainer fills whConfigQueryDTO through the ref argument; that value is
            // later handed to every UpdatePickDetialStatusAsync call.
            IWmsWorkContext iWmsWorkContext = UnityTool.GetUnityContainer(ref whConfigQueryDTO);

            var _unitOfWork = iWmsWorkContext.Resolve<UnitOfWork<scmwmsContext>>();

            var shippingPackingDetailListRep = iWmsWorkContext.Resolve<CrudRepository<shipping_packing_detail_list>>();

            var shippingPackingRep = iWmsWorkContext.Resolve<CrudRepository<shipping_packing>>();

            var shippingOrderRep = iWmsWorkContext.Resolve<CrudRepository<shipping_order>>();

            var shippingOrderDetailRep = iWmsWorkContext.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingPickDetailRep = iWmsWorkContext.Resolve<CrudRepository<shipping_pick_detail>>();

            var shippingPackingDetailRep = iWmsWorkContext.Resolve<CrudRepository<shipping_packing_detail>>();

            var outboundFuncion = iWmsWorkContext.Resolve<OutboundFunction>();

            var loginUserInfo = UserContext.GetLoginUser();
            var userId = UserContext.GetUserSessionID();
            // The status check for the review step runs before anything is read or changed.
            outboundFuncion.CheckShippingOrderStatus(iWmsWorkContext, shippingOrderId, OrderOptionStep.Review, true, true);

            // The submitted GUIDs fetch the stored list rows in one query; the loop below looks
            // each one up by GUID.
            var packingDetalListGUIDs = packingDetailList.Select(p => p.GUID).ToList();

            List<shipping_packing_detail_list> packingDetailLists = shippingPackingDetailListRep
                .GetByIDs(p => p.GUID, packingDetalListGUIDs);

            // Loaded by order id rather than by carton, so the loop can match carton, packing,
            // order line and pick rows without further queries.
            List<shipping_packing_detail> packingDetails = shippingPackingDetailRep
                .GetByQuery(p => p.SHIPPING_ORDER_ID == shippingOrderId);
            List<shipping_order_detail> orderDetails = shippingOrderDetailRep
                .GetByQuery(d => d.SHIPPING_ORDER_ID == shippingOrderId);

            List<shipping_packing> shippingPackings = shippingPackingRep
                .GetByQuery(p => p.SHIPPING_ORDER_ID == shippingOrderId);

            List<shipping_pick_detail> pickDetails = shippingPickDetailRep
                .GetByQuery(p => p.SHIPPING_ORDER_ID == shippingOrderId);

            var shippingOrderModel = shippingOrderRep.GetByID(shippingOrderId);

            // Every delete and update below, including the pick status calls, is meant to succeed
            // or fail as one unit under this transaction.
            using (var transaction = _unitOfWork.DataContext.Database.BeginTransaction())
            {
                try
                {

                    foreach (var detail in packingDetailList)
                    {
                        // 更新明细
                        shipping_packing_detail_list detailListModel = packingDetailLists
                            .FirstOrDefault(p => p.GUID == detail.GUID);

                        //还原订单数量
                        var orderDetailList = orderDetails
                            .Where(d => d.SKU_ID == detailListModel.SKU_ID).ToList() ;

                        // Pick rows are matched by SKU across the whole order, not by carton, so
                        // one cancellation may draw from several pick rows.
                        var pickDetailList = pickDetails.Where(p => p.SKU_ID == detailListModel.SKU_ID).ToList();

                        var packingModel = shippingPackings.FirstOrDefault(p => p.SHIPPING_PACKING_ID == detail.SHIPPING_PACKING_ID);
                        // 更新装箱主表
                        shipping_packing_detail packingDetailModel = packingDetails
                         .FirstOrDefault(p => p.SHIPPING_PACKING_ID == detail.SHIPPING_PACKING_ID
                         && p.CARTON_NO == detail.CARTON_NO);

                        //减去复核数
                        decimal reviewQty = CommonMethod.GetDecReduce(detailListModel.PACKING_QTY, detail.PACKING_QTY);
                        #region
                        // The submitted PACKING_QTY is the quantity that should remain, so
                        // reviewQty is stored minus submitted: stored 10 and submitted 4 give 6 to
                        // take back. A submitted 0 cancels the whole row, which is deleted.
                        if (detail.PACKING_QTY == 0)
                        {
                            //直接永久删除
                            shippingPackingDetailListRep.Delete(detailListModel);
                        }
                        else
                        {
                            // The kept row is overwritten with the remaining quantity, not reduced
                            // by reviewQty.
                            detailListModel.PACKING_QTY = detail.PACKING_QTY;
                            AutoFillModelData(detailListModel);
                            shippingPackingDetailListRep.Update(detailListModel);
                        }
                        #endregion
                        //更新箱子的明细
                        packingDetailModel.CARTON_QTY = CommonMethod
                            .GetDecReduce(packingDetailModel.CARTON_QTY, reviewQty);
                        // 待操作,已操作, 已装箱, 已称重
                        packingDetailModel.CARTON_STATUS = CartonStatus.Processing;

                        // Example: a carton holding 6 with reviewQty 6 reaches 0, so it is deleted
                        // and the carton count drops by one.
                        if (CommonMethod.GetDecValue(packingDetailModel.CARTON_QTY) == 0)
                        {
                            packingModel.TOTAL_CARTON_COUNT = CommonMethod
                                .GetDecReduce(packingModel.TOTAL_CARTON_COUNT, cartonCount);
                            shippingPackingDetailRep.Delete(packingDetailModel);
                        }

                        //更新物流单主表
                        //total_pack_qty - review_qty
                        packingModel.TOTAL_PACKING_QTY = CommonMethod
                          .GetDecReduce(packingModel.TOTAL_PACKING_QTY, reviewQty);
                        // The packing header is deleted once nothing packed remains. Otherwise it
                        // goes back to PartReviewed, even when only part of one row was cancelled.
                        if (CommonMethod.GetDecValue(packingModel.TOTAL_PACKING_QTY) == 0)
                        {
                            //直接永久删除
                            shippingPackingRep.Delete(packingModel);
                        }
                        else
                        {
                            packingModel.PACKING_STATUS_SC = OrderStatus.PartReviewed;
                            AutoFillModelData(packingModel);
                            shippingPackingRep.Update(packingModel);
                        }

                        //更新下架表的明细
                        foreach (var pickDetailModel in pickDetailList)
                        {
                            // Pick rows with nothing reviewed are skipped. Once reviewQty reaches
                            // 0, the remaining rows of the SKU are skipped as well.
                            if (pickDetailModel.REVIEWED_QTY != 0 && reviewQty != 0)
                            {
                                decimal pickQty;
                                // When the row's whole reviewed quantity fits in what is left, all
                                // of it is returned. Example: reviewQty 6 against a row reviewed 4
                                // gives pickQty 4 and leaves 2 for the next pick row.
                                if (pickDetailModel.REVIEWED_QTY <= reviewQty)
                                {
                                    // 更新订单表
                                    pickQty = CommonMethod.GetDecValue(pickDetailModel.REVIEWED_QTY);
                                    // 还剩余的复核数量
                                    reviewQty = CommonMethod.GetDecReduce(reviewQty, pickDetailModel.REVIEWED_QTY);
                                    // The row is fully un-reviewed, so it is sent back to Picked.
                                    UpdatePickDetialStatusAsync(
                                            packingDetailModel.SHIPPING_ORDER_ID,
                                            pickDetailModel.PICK_ID,
                                            0,
                                            loginUserInfo,
                                            userId,
                                            null,
                                            OrderStatus.Picked,
                                            whConfigQueryDTO,
                                            0, 
                                            false,
                                            true 
                                        );

                                }
                                else
                                {
                                    // The rest is smaller than this row's reviewed quantity, so it
                                    // is taken off as a negative delta and the row stays partly
                                    // reviewed. Nothing is left to return after this, so the
                                    // remaining rows are skipped.
                                    pickQty = reviewQty;
                                    // Continuing the example, the 2 left against a row reviewed 5
                                    // is passed as -2.
                                    UpdatePickDetialStatusAsync(
                                        packingDetailModel.SHIPPING_ORDER_ID,
                                        pickDetailModel.PICK_ID,
                                        -1 * reviewQty,
                                        loginUserInfo,
                                        userId,
                                        null,
                                        OrderStatus.PartReviewed,
                                        whConfigQueryDTO,
                                        0, true, true);

                                    reviewQty = 0;
                                }

                                // The order line is found through the pick row's ORDER_LINE_ID,
                                // which supplies the per-unit gross weight.
                                var orderDetailModel = orderDetailList
                                    .FirstOrDefault(d => d.LINE_ID == pickDetailModel.ORDER_LINE_ID);

                                // The carton's theoretical weight drops by unit gross weight times
                                // the quantity returned from this pick row: 1.5 × 4 removes 6.
                                packingDetailModel.THEORY_WEIGHT = CommonMethod.GetDecValue(packingDetailModel.THEORY_WEIGHT)
                                    - CommonMethod.GetDecValue(orderDetailModel.GROSS_WGT) * pickQty;

                                // 待操作,已操作, 已装箱, 已称重
                                packingDetailModel.CARTON_STATUS = CartonStatus.Processing;

                                // Reviewer and time are overwritten with the current user and
                                // time, which marks this cancellation as the carton's latest
                                // change.
                                packingDetailModel.REVIEW_BY = loginUserInfo.UserID;
                                packingDetailModel.REVIEW_DATE = DateTime.Now;

                                AutoFillModelData(packingDetailModel);
                                // A carton whose quantity reached zero was already deleted above,
                                // so only a carton that still holds something is updated here.
                                if (CommonMethod.GetDecValue(packingDetailModel.CARTON_QTY) != 0)
                                {
                                    shippingPackingDetailRep.Update(packingDetailModel);
                                }
                            }
                        }
                    }

                    // Tracked changes are saved through the unit of work first. The transaction
                    // commit then makes them permanent, so the order of these two calls matters.
                    _unitOfWork.Commit(true);

                    transaction.Commit();

                } 
                catch (Exception ex)
                {
                    // Rolling back undoes every row of the batch, including rows handled before
                    // the one that failed.
                    transaction.Rollback();
                    // Only the message survives. The original exception type and stack trace are
                    // not carried into the BusinessException.
                    throw new BusinessException(ex.Message);
                }

            }
            #endregion
        }

	}
}
