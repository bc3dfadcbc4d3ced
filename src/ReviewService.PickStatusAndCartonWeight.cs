/*
 * Handles two outbound steps: moving reviewed quantities onto or off pick detail rows, and
 * recording a scanned carton weight. UpdatePickDetialStatusAsync spreads a quantity across the
 * pick rows of one order line and carries it to the order line and order header, scaled by each
 * pick's replace ratio. It then recomputes the pick, line and order statuses through
 * OutboundCommonMethod, moves the review step of the order's process list, commits once, and can
 * refresh the wave afterwards. UpdateShippingPickDetailInfo resets an order's pick rows to
 * unreviewed without committing. ScanCartonWeight resolves packing rows from a scanned number,
 * checks the owner's review gate and weight tolerances, then stores, commits and propagates the
 * weight row by row.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service.Attr;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.CommonModels;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Info;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.QueryParam;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System.Linq;
using Panda.DynamicWebApi.Attributes;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Review;
using System.Collections.Generic;
using System;
using SCM.WMS7.Service.Cloud;
using Quantum.FrameWorkCore.JsonEx;
using SCM.Work;
using Quantum.FrameWorkCore.ExcelEx;
using Quantum.FrameWorkCore.DataAccess.Dapper;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Work;
using System.Collections.Concurrent;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.DTO.QueryParam.Webapi.CustomStore;
using Quantum.FrameWorkCore.DataAccess.Core;
using SCM.WMS7.Model.Attributes;
using SCM.Contract.WMS7.DTO.QueryParam.Wms;
using System.Transactions;
using Newtonsoft.Json.Linq;
using SCM.WMS7.Core;
using SCM.WMS7.Model.Enhance;
using SCM.WMS7.DTO.QueryParam.Wms.Outbound;
using SCM.WMS7.Service.Common.BaseSys.XmlService;
using SCM.RoleManage.DTO;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库-复核
    /// </summary>
    public partial class ReviewService : BaseService, IReviewService
    {
        #region 更新拣货状态
        /// <summary>
        /// 更新拣货状态
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public void UpdatePickDetialStatusAsync(string Id, string pickid, decimal reviewQty, DTO_LOGIN_USER_INFO loginUser, string userssid, IWmsWorkContext unity = null, int reviewStatus = OrderStatus.Picked, WHConfigQueryDTO wh = null, decimal orderlineid = 0, bool partReviewed = false, bool isUpdateWave = true)
        {
            // The login user is bound to the logical context first, so that code resolved and run
            // below can read the caller's identity.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);

            if (unity == null)
            {
                // Without a supplied container one is built from the warehouse config; wh is
                // passed by ref, so the resolved value is reused further down for the order line
                // status.
                unity = UnityTool.GetUnityContainer(ref wh);
            }
            
            #region 初始服务

                // 事务
                var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
                var crud = unity.Resolve<CrudRepositoryBase>();
                var commonMethod = unity.Resolve<OutboundCommonMethod>();

            #endregion

            // 订单
            var shippingOrder = crud.GetByID<shipping_order>(Id);

            // 订单明细
            var shippingOrderDetails = crud.GetByQuery<shipping_order_detail>(q => q.SHIPPING_ORDER_ID == Id);

            // 拣货
            List<shipping_pick_detail> pickDetails = null;
            // Rows are looked up by order and line only when no pick id is given and a positive
            // line id is; otherwise pickid alone selects the rows.
            if (string.IsNullOrEmpty(pickid) && orderlineid > 0)
            {
                pickDetails = crud.GetByQuery<shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == Id && q.ORDER_LINE_ID == orderlineid);
            }
            else
            {
                pickDetails = crud.GetByQuery<shipping_pick_detail>(q => q.PICK_ID == pickid);
            }
            // Nothing to update when no pick rows match, so no status or process row is touched.
            if (pickDetails == null || !pickDetails.Any())
            {
                return;
            }

            // reviewStatus equal to Picked means reviewed quantity is being taken back; a zero
            // amount in that mode means take back everything already reviewed on these rows.
            if (reviewStatus == OrderStatus.Picked && reviewQty == 0)
            {
                reviewQty = pickDetails.Sum(s => s.REVIEWED_QTY) ?? 0;
            }
            // The line id is re-read from the first pick row, so a pickid lookup also finds its
            // order line.
            orderlineid = pickDetails.First().ORDER_LINE_ID ?? 0;

            var orderDetail = shippingOrderDetails.FirstOrDefault(w => w.LINE_ID == orderlineid);
            // Closed or cancelled lines are left as they are.
            if (new int[] { CommonStatus.Closed, CommonStatus.Cancelled }.Contains(orderDetail.ORDER_STATUS_SC))
            {
                return;
            }
            
            // When taking back, a line still below PartReviewed has nothing reviewed to remove, so
            // the method stops.
            if(reviewStatus == OrderStatus.Picked && orderDetail.ORDER_STATUS_SC < OrderStatus.PartReviewed)
            {
                return;
            }

            // 在拣货数据根据输入数据设置复核数
            foreach (var pick in pickDetails)
            {
                // reviewQty is the amount still to distribute; each row consumes part of it in
                // query order until it reaches zero. Example: take back 5 from rows reviewed 3 and
                // 4: the first row drops by 3 leaving 2, the second drops by 2 and the loop ends.
                if (reviewStatus == OrderStatus.Picked)
                {
                    var reviewedQty = pick.REVIEWED_QTY ?? 0;
                    // If the remaining amount exceeds this row's reviewed quantity, the whole row
                    // is taken back and the rest moves on; otherwise only the remainder is taken
                    // from this row.
                    if (reviewQty > reviewedQty)
                    {
                        reviewQty = reviewQty.GetDecReduce(reviewedQty);
                    }
                    else { reviewedQty = reviewQty; reviewQty = 0; }

                    pick.REVIEWED_QTY = pick.REVIEWED_QTY.GetDecReduce(reviewedQty);

                    // Pick quantities are converted to order line units with the pick's replace
                    // ratio before the line and header totals change; with ratio 2, taking back 3
                    // on the pick lowers the line by 6.
                    var oREVIEWEDQTY = reviewedQty * pick.GetReplaceRatioQty();

                    orderDetail.REVIEWED_QTY = orderDetail.REVIEWED_QTY.GetDecReduce(oREVIEWEDQTY);
                    shippingOrder.TOTAL_REVIEWED_QTY = shippingOrder.TOTAL_REVIEWED_QTY.GetDecReduce(oREVIEWEDQTY);
                }
                else
                {
                    // Forward review: a row can only take what is picked but not yet reviewed.
                    var reviewedableQty = pick.PICKED_QTY.GetDecReduce(pick.REVIEWED_QTY); // 如果已复核数量大于已拣货数量，则取0
                    // Rows with nothing left to review are skipped unless partReviewed is set, in
                    // which case the row is still restamped and its status recomputed.
                    if (reviewedableQty == 0 && !partReviewed)
                    {
                        continue;
                    }

                    // Same spreading as the take-back branch, but the row receives up to its
                    // reviewable quantity and the rest moves to the next row.
                    if (reviewQty > reviewedableQty)
                    {
                        reviewQty = reviewQty.GetDecReduce(reviewedableQty);
                    }
                    else { reviewedableQty = reviewQty; reviewQty = 0; }

                    pick.REVIEWED_QTY = pick.REVIEWED_QTY.GetDecPlus(reviewedableQty);

                    var oREVIEWEDQTY = reviewedableQty * pick.GetReplaceRatioQty();

                    orderDetail.REVIEWED_QTY = orderDetail.REVIEWED_QTY.GetDecPlus(oREVIEWEDQTY);
                    shippingOrder.TOTAL_REVIEWED_QTY = shippingOrder.TOTAL_REVIEWED_QTY.GetDecPlus(oREVIEWEDQTY);

                    // After adding, the line's reviewed total may not exceed its picked total; the
                    // exception aborts before anything is committed.
                    if(orderDetail.REVIEWED_QTY > orderDetail.PICKED_QTY)
                    {
                        //PICKED_QTY 数据有问题
                        throw new BusinessException(C.R("ReviewService_000039"));
                    }
                }
                
                // All three reviewed totals are floored at zero after a take-back.
                if(pick.REVIEWED_QTY < 0)
                {
                    pick.REVIEWED_QTY = 0;
                }
                if(orderDetail.REVIEWED_QTY < 0)
                {
                    orderDetail.REVIEWED_QTY = 0;
                }
                if(shippingOrder.TOTAL_REVIEWED_QTY < 0)
                {
                    shippingOrder.TOTAL_REVIEWED_QTY = 0;
                }

                // The pick row status is recomputed from the row's new quantities rather than set
                // directly.
                pick.ORDER_STATUS_SC = commonMethod.GetShippingPickdetailStatus(pick.PICK_ID, unity, pick);
                // A row with no reviewed quantity loses its reviewer stamps; a row with some gets
                // the current time and user.
                if ((pick.REVIEWED_QTY ?? 0) == 0)
                {
                    pick.REVIEW_TIME = null;
                    pick.REVIEWER = null;
                    pick.D_REVIEWED_DATE = null;
                    pick.D_REVIEWED_BY = null;
                }
                else if ((pick.REVIEWED_QTY ?? 0) > 0)
                {
                    pick.REVIEW_TIME = DateTime.Now;
                    pick.REVIEWER = loginUser.UserID;
                }
                crud.Update(pick);

                // Stop once the requested amount is fully spread; remaining rows stay unchanged.
                if (reviewQty == 0)
                {
                    break;
                }
            }
            // Line status is derived after all rows changed; orderDetail is an element of
            // shippingOrderDetails, so the order status computed next sees its new values.
            orderDetail.ORDER_STATUS_SC = commonMethod.GetShippingOrderDetailStatus(orderDetail.SHIPPING_ORDER_ID, orderDetail.LINE_ID, unity, orderDetail, wh);

            shippingOrder.ORDER_STATUS_SC = commonMethod.GetShippingOrderStatus(shippingOrder.SHIPPING_ORDER_ID, unity, shippingOrderDetails);

            // A take-back that still leaves the order Reviewed is logged with the order, the line
            // and all lines serialized, but processing continues.
            var oldStatus = reviewStatus;
            reviewStatus = shippingOrder.ORDER_STATUS_SC;
            if (reviewStatus == OrderStatus.Reviewed && oldStatus == OrderStatus.Picked)
            {
                LogEx.LogInfo("订单【" + Id + "】取消复核状态异常,异常数据:Order【" + JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrder), false) + "】,Detail【" + JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingOrderDetailEditDTO>(orderDetail), false) + "】,DetailList【" + JsonConvert.JsonSerializer(WmsAutoMapper.Mapper.Map<List<shipping_order_detail>, List<ShippingOrderDetailEditDTO>>(shippingOrderDetails), false) + "】");
            }
            #region 回写出库流程
            // 获取处理流程 流程
            var shippingOrderProcesses = crud.GetByQuery<shipping_process_list>(d => d.ORDER_ID == Id).OrderBy(o => o.SEQ_NO).ToList();
            // 流程 确认(复核)
            var shippingOrderProcess = shippingOrderProcesses.Find(q => q.EXECUTE_OPSTEP_SC == OrderStatus.Reviewed);
            // The process row whose step is Reviewed follows the new order status: Complete with
            // an end time (start time kept if set), Processing with a fresh start, or New with
            // both times cleared.
            if (shippingOrderProcess != null)
            {
                if (reviewStatus == OrderStatus.Reviewed)
                {
                    shippingOrderProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                    shippingOrderProcess.EXECUTE_E_DATE = DateTime.Now;
                    shippingOrderProcess.EXECUTE_B_DATE = shippingOrderProcess.EXECUTE_B_DATE == null ? DateTime.Now : shippingOrderProcess.EXECUTE_B_DATE;
                    // 复核完成移除
                    BarCodeSingle.GetInstance().RemoveOrder(Id,null);
                }
                else if (reviewStatus == OrderStatus.PartReviewed)
                {
                    shippingOrderProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.Processing;
                    shippingOrderProcess.EXECUTE_B_DATE = DateTime.Now;
                    shippingOrderProcess.EXECUTE_E_DATE = null;
                }
                else if (reviewStatus <= OrderStatus.Picked)
                {
                    shippingOrderProcess.PROCESS_STATUS = DTO.Enum.ProcessStatus.New;
                    shippingOrderProcess.EXECUTE_B_DATE = null;
                    shippingOrderProcess.EXECUTE_E_DATE = null;
                }

                // 回写流程（4.0）
                var process = crud.GetByID<shipping_process>(Id);
                // The 4.0 operation flow value is rebuilt from the ordered process list and
                // written back.
                process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(Id, process.ORDER_OPERATION_FLOW, shippingOrderProcesses);
                crud.Update<shipping_process>(process);
                
            }
            #endregion

            // Line and header are written after the process rows so one Commit persists picks,
            // process data, line and header together.
            crud.Update<shipping_order_detail>(orderDetail);  //更新订单商品明细
            crud.Update<shipping_order>(shippingOrder); //更新订单头

            // 一次工作单元提交
            unitOfWork.Commit();
            //复核状态更新不能自动修改打包状态
            if (isUpdateWave)
            {
                // Wave status is refreshed only after the commit, so it works from the saved
                // review quantities; callers can pass isUpdateWave false to skip it.
                commonMethod.UpdateWaveStatus(Id, "", null, unity, true);
            }
        }

        /// <summary>
        /// 更新拣货数据信息
        /// </summary>
        /// <param name="shippingOrderID">出库单ID</param>
        /// <param name="crud">数据访问</param>
        private void UpdateShippingPickDetailInfo(string shippingOrderID, CrudRepositoryBase crud)
        {

            // Every pick row of the order is reset to Picked with zero reviewed quantity and
            // cleared reviewer fields; REVIEW_TIME is not cleared here.
            var pickDetos = crud.GetByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderID);

            foreach (var pickDeto in pickDetos)
            {
                pickDeto.ORDER_STATUS_SC = OrderStatus.Picked;
                pickDeto.REVIEWED_QTY = 0;
                pickDeto.REVIEWER = null;
                pickDeto.D_REVIEWED_DATE = null;
                pickDeto.D_REVIEWED_BY = null;
                AutoFillModelData(pickDeto);
                // Only queued through crud.Update; nothing is committed here, so the caller's unit
                // of work must commit.
                crud.Update(pickDeto);
            }
        }
        #endregion






        #region 复核-出货检测称重

        /// <summary>
        /// 复核-出货检测称重--订单状态流转
        /// </summary>
        /// <param name="orderid">订单id</param>
        public void CheckWeightOrderFlow(string orderid)
        {
            // Delegates the order status transition for the Weight step to the order function's
            // status check, passing fixed flag values.
            _unity.CR(_ofunction).CheckShippingOrderStatus(_unity, orderid, OrderOptionStep.Weight, false, true, null, true);

        }

        /// <summary>
        /// 根据标签箱号称重
        /// </summary>
        /// <param name="packingId">packingId</param>
        /// <param name="cartonNo">标签箱号或者出库单号</param>
        /// <param name="cartonWeight">标签箱重</param>
        /// <param name="isCheck">>是否校验差异</param>
        /// <param name="wh">物理仓库</param>
        /// <returns></returns>
        public string ScanCartonWeight(string packingId, string cartonNo, decimal cartonWeight, bool isCheck = true,WHConfigQueryDTO wh = null)
        {
            var strMsg = string.Empty;
            var commonMethod = _unity.Resolve<OutboundCommonMethod>();
            //初始订单拦截处理器
            var orderInterceptionManager = _unity.Resolve<IOrderInterceptionManager>();
            var outboundProcessDataProvide = _unity.Resolve<IOutboundProcessDataProvide>();
            orderInterceptionManager.Init(SCM.WMS7.DTO.Enum.Module.SHIPPING);
            orderInterceptionManager.SetProvide(outboundProcessDataProvide);

            #region 标签箱明细

            // The scanned value is tried as a carton number first.
            var packingDetails = _unity.CR(_shippingPackingDetailCrud).GetByQuery(s => s.CARTON_NO == cartonNo);
            if (packingDetails == null || packingDetails.Count < 1)
            {
                // With no carton match, the value is tried as an external order id; exactly one
                // row is accepted.
                var temp = _unity.CR(_shippingPackingDetailCrud).GetByQuery(q => q.EXTERNAL_ORDER_ID == cartonNo);
                if (temp != null && temp.Count != 1)
                {
                    // If the external id matched zero or several rows, the value is tried as the
                    // order id; again only a single row is accepted. An order with two packing
                    // rows therefore returns the error message instead of weighing both.
                    temp = _unity.CR(_shippingPackingDetailCrud).GetByQuery(q => q.SHIPPING_ORDER_ID == cartonNo);
                    if (temp != null && temp.Count != 1)
                    {
                        return C.R("ReviewService_000040");
                    }
                }

                packingDetails = temp;
            }

            #endregion

            // The owner comes from the barcode cache for this carton, or else from the packing
            // record named by packingId.
            var owner = BarCodeSingle.GetInstance().GetOwner(cartonNo);
            if (owner == null)
            {
                var packing = _unity.CR(_shippingPackingCrud).GetByID(packingId);
                owner = _unity.CR(_ownerCrud).GetByID(packing.OWNER_ID);
            }
            var settingDict = CacheMethod.GetSetting("SYS-10137", owner.OWNER_ID, _unity);
            // When owner setting SYS-10137 is "N", each order in the carton must already be at
            // least Reviewed; the first that is not is returned in the message.
            if ("N".Equals(settingDict?.VALUE))
            {
                foreach (var orderId in packingDetails.Select(x => x.SHIPPING_ORDER_ID).Distinct())
                {
                    var orders = _unity.CR(_shippingOrderCrud).GetByQuery(s => s.SHIPPING_ORDER_ID == orderId, true, true);
                    if ((orders?.FirstOrDefault()?.ORDER_STATUS_SC ?? 0) < OrderStatus.Reviewed)
                    {
                        return string.Format(C.R("Outbound_001197"), orderId);
                    }
                }
            }

            if (!packingDetails.IsEmpty())
            {
                // Order-level audit fields are filled once per distinct order before the rows are
                // processed.
                ShippingOrderAutoFillModelData(packingDetails.Select(c => c.SHIPPING_ORDER_ID).Distinct().ToList());
                foreach (var entity in packingDetails)
                {
                    #region 称重差异核算

                    if (isCheck)
                    {
                        decimal differenceWeightValue = 0;
                        // Tolerance checks run only when the owner's flag is exactly "Y"; a
                        // percentage and an absolute value can both be set, and both must pass.
                        if (!(owner.IS_CHECK_WEIGHT_DIFFERENCE == null || owner.IS_CHECK_WEIGHT_DIFFERENCE != "Y"))
                        {
                            if ((owner.WEIGHT_DIFFERENCE_PERCENTAGE ?? 0) > 0)
                            {
                                // Percentage band around the theoretical weight: theory 10 with 5
                                // percent gives 0.5, so weights from 9.5 to 10.5 pass and 10.6 is
                                // rejected.
                                differenceWeightValue = (entity.THEORY_WEIGHT.GetDecValue() *
                                                         owner.WEIGHT_DIFFERENCE_PERCENTAGE.GetDecValue() *
                                                         (decimal) 0.01);
                                if (cartonWeight > entity.THEORY_WEIGHT.GetDecValue() + differenceWeightValue ||
                                    cartonWeight < entity.THEORY_WEIGHT.GetDecValue() - differenceWeightValue)
                                {
                                    return $"{C.R("ReviewService_000041")}，{C.R("ReviewService_000042")}";
                                }
                            }

                            // The absolute tolerance replaces the percentage value and is checked
                            // separately; theory 10 with value 0.3 accepts 9.7 to 10.3.
                            if ((owner.WEIGHT_DIFFERENCE_VALUE ?? 0) > 0)
                            {
                                differenceWeightValue = owner.WEIGHT_DIFFERENCE_VALUE.GetDecValue();
                                if (cartonWeight > entity.THEORY_WEIGHT.GetDecValue() + differenceWeightValue ||
                                    cartonWeight < entity.THEORY_WEIGHT.GetDecValue() - differenceWeightValue)
                                {
                                    return $"{C.R("ReviewService_000041")}，{C.R("ReviewService_000043")}";
                                }
                            }
                        }
                    }

                    #endregion

                    #region  更新包裹重量

                    var loginUser = UserContext.GetLoginUser();
                    var userssid = UserContext.GetUserSessionID();

                    // The same scanned weight is written to every matched row, and the carton is
                    // marked as weighed.
                    entity.CARTON_WEIGHT = cartonWeight;
                    entity.CARTON_STATUS = CartonStatus.Weight;
                    entity.IS_WEIGHT = "Y";
                    entity.WEIGHT_BY = loginUser.UserID;
                    entity.WEIGHT_DATE = DateTime.Now;
                    AutoFillModelData(entity);
                    //称重跟踪
                    commonMethod.ShippingOrderOperationNew(entity.SHIPPING_ORDER_ID, String.Empty,
                        "ReviewService_000002", string.Empty,
                        "ReviewService_000044", _unity, _unitOfWork);
                    // Each row is committed on its own, so rows handled before a later row fails a
                    // tolerance check stay saved.
                    _unity.CR(_unitOfWork).Commit();

                    #endregion

                    #region 更新出库称重状态

                    // The weight status is pushed for the row's own packing id, not the packingId
                    // argument.
                    UpdateWeightStatusWayBill(entity.SHIPPING_PACKING_ID, cartonNo, loginUser, userssid, "", "", "", "", "", wh);

                    #endregion
                }

            }

            // An empty string means success; every failure above is returned as a message string
            // rather than thrown.
            return strMsg;
        }
        #endregion
    }
}
