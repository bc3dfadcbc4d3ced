/*
 * Keeps shipping packing lists, which hold a header per list, carton rows and per-carton SKU line
 * rows, in step with outbound review and weighing. It creates lists and cartons, reviews a whole
 * carton in one step, checks scanned SKUs against review packing rules and mutex rules, and undoes
 * review or weighing. Most members share instance state: SetOrder or SetCreateOrder picks the
 * current packing list and clears cached lists, which lazy properties then reload by the list's id
 * or `_orderId`. Scan, OneKeyReview and the AddPacking* methods therefore need a list selected
 * first. The cancel methods commit their own changes and report failure as a result entry, not as
 * an exception.
 */
using Autofac;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.LogModel;
using SCM.WMS7.Service.Common.ProcessEngin;
using SCM.WMS7.Service.Common.ProcessEngin.Model;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.SkuMutex;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.DTO;



namespace SCM.WMS7.Service
{
    /// <summary>
    /// ShippingPackingService
    /// </summary>
    public partial class ShippingPackingService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IShippingPackingService
    {
        /// <summary>
        /// ShippingPackingService
        /// </summary>
        /// <param name="unity"></param>
        public ShippingPackingService(Quantum.Framework.IWmsWorkContext unity)
        {
            // The context is stored before InitUnity runs, because InitUnity resolves every
            // dependency from `_unity`; swapping these two lines would make those resolves run
            // against null.
            _unity = unity;
            InitUnity();
        }

        #region 发货装箱单取消复核

        /// <summary>
        /// Cache behind LoginUser, so the session is asked for the user at most once per service
        /// instance.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO _loginUser;
        /// <summary>
        /// Filled on first read. OneKeyReview reads it to stamp REVIEW_BY on the carton it writes.
        /// </summary>
        private Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO LoginUser
        {
            get
            {
                if (_loginUser == null)
                {
                    _loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                }
                return _loginUser;
            }
        }

       
        
        /// <summary>
        /// Kept for SetCreateOrder, which copies these settings onto the packing list under the
        /// "PACKING_" prefix. It has to be called before SetCreateOrder to have any effect; when it
        /// is left null, the UDF fields are not touched.
        /// </summary>
        public void setUDFSettingDTO(SCM.WMS7.DTO.Api.UDFSettingDTO data)
        {
            udfSettingDto = data;
        }

        /// <summary>
        /// Which branch runs depends on which list is non-empty. With packing ids only, each whole
        /// list is deleted. With packing ids and cartons, only those cartons of packingIds[0] are
        /// removed and the other ids are ignored. With cartons only, each carton's own list is
        /// found. When both lists are empty, no branch runs, yet the message and log still run and
        /// the result is empty. The first exception stops all work and adds one "N" entry; "Y"
        /// entries added before it stay in the list.
        /// </summary>
        public List<DTO.Other.SyncResult> CancelPackingReview(List<string> packingIds, List<string> CartonNos)
        {
            List<DTO.Other.SyncResult> results = new List<DTO.Other.SyncResult>();
            var loginuser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

            // The warehouse config is passed down to CancelPackingReviewByCartonNo, which hands it
            // to the pick-detail status updates.
            var wh = _unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();

            var serialServiceNew = _unity.Resolve<SerialServiceNew>();

            var ShippingPackingServiceNew = _unity.Resolve<ShippingPackingServiceNew>();
            try
            {
                // Whole-list mode: every packing id is processed and committed on its own.
                if (packingIds.Count > 0 && CartonNos.Count < 1)
                {
                    foreach (var packingid in packingIds)
                    {
                        var packingModel = _repo.GetByID<Model.Models.shipping_packing>(packingid);
                        if (packingModel != null)
                        {
                            // Lists reviewed in bulk review mode cannot be cancelled here. The
                            // throw ends the whole call, so later ids are not processed.
                            if (packingModel.PACKING_REVIEW_MODE == EnumExtensions.Ordinal(DTO.Enum.PackingReviewMode.BulkReview))
                            {
                                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("Outbound_001091"), C.R("SHIPPING_PACKING_ID"), packingid, DTO.Enum.PackingReviewMode.BulkReview.GetDescription()));
                            }
                        }

                        // The carton numbers are read before the detail rows are deleted below,
                        // because serialServiceNew.CancelReveiw needs them after the deletion.
                        var cs = _repo.GetQueryableByQuery<Model.Models.shipping_packing_detail>(a => a.SHIPPING_PACKING_ID == packingid, false).Select(s => s.CARTON_NO).ToList();

                        var shippingOrderId = packingModel.SHIPPING_ORDER_ID;
                        // Throws unless the order's state allows the review step to be undone, so
                        // nothing is deleted for an order in the wrong state.
                        _function.CheckShippingOrderStatus(_unity, shippingOrderId, DTO.Enum.OrderOptionStep.Review, true, true, null, true);

                        // The order lines are loaded before the deletes so that each line's pick
                        // rows can be reset further down.
                        var ssdetail = _repo.GetByQuery<Model.Models.shipping_order_detail>(q => q.SHIPPING_ORDER_ID == shippingOrderId).ToList();

                        // The refresh runs while the packing rows still exist. This path passes
                        // null instead of a carton list.
                        ShippingPackingServiceNew.Init(packingModel);
                        ShippingPackingServiceNew.RefreshMultiOrderCartons(null);
                        #region 更新装箱单
                        // Rows are deleted child first: SKU lines, then cartons, then the header.
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PACKING_DETAIL_LIST", "SHIPPING_PACKING_ID", packingid);
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PACKING_DETAIL", "SHIPPING_PACKING_ID", packingid);
                        CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PACKING", "SHIPPING_PACKING_ID", packingid);
                        #endregion

                        #region 更新发货单拣货明细数据
                        foreach (var ssdetailItem in ssdetail)
                        {
                            // Each order line's pick rows go back to Picked by LINE_ID, with an
                            // empty pick id and a quantity of 0.
                            reviewService.UpdatePickDetialStatusAsync(ssdetailItem.SHIPPING_ORDER_ID, string.Empty, 0, loginuser, userssid, _unity, DTO.Enum.OrderStatus.Picked, null, ssdetailItem.LINE_ID, false, true);
                        }
                        #endregion

                        serialServiceNew.CancelReveiw(shippingOrderId, cs);

                        SaveCancelReviewMessage(packingid, shippingOrderId);
                        // The commit happens per packing id, so ids handled before a failing one
                        // stay cancelled even though the call reports a single "N" result.
                        _unitofWorkWrap.Commit();

                        results.Add(new DTO.Other.SyncResult
                        {
                            DATA_ID = packingid,
                            IS_OK = "Y",
                        });
                    }
                }
                else if (packingIds.Count > 0 && CartonNos.Count > 0)
                {
                    // Every carton is checked before anything is changed, so one carton in Hands
                    // status aborts the request with no deletion.
                    foreach (var cartonNo in CartonNos)
                    {
                        var oldShippingPackingDetail = _repo.Get<Model.Models.shipping_packing_detail>(x => x.CARTON_NO == cartonNo);
                        if (oldShippingPackingDetail.CARTON_STATUS == DTO.Enum.CartonStatus.Hands)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_001090"));
                        }
                    }
                    // Only the first packing id is used in this mode; all cartons are taken to
                    // belong to it.
                    var packingModel = _repo.GetByID<Model.Models.shipping_packing>(packingIds[0]);
                    if (packingModel != null)
                    {
                        if (packingModel.PACKING_REVIEW_MODE == EnumExtensions.Ordinal(DTO.Enum.PackingReviewMode.BulkReview))
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("Outbound_001091"), C.R("SHIPPING_PACKING_ID"), packingIds[0], DTO.Enum.PackingReviewMode.BulkReview.GetDescription()));
                        }
                    }
                    // Removes the cartons and adjusts totals and pick quantities without
                    // committing. The refresh, the serial cancel, the log and the message below
                    // then join the single commit.
                    CancelPackingReviewByCartonNo(packingIds[0], CartonNos, loginuser, userssid, wh);

                    ShippingPackingServiceNew.Init(packingIds[0]);
                    ShippingPackingServiceNew.RefreshMultiOrderCartons(CartonNos);
                    serialServiceNew.CancelReveiw(packingModel.SHIPPING_ORDER_ID, CartonNos);

                    // One order log entry lists every cancelled carton, for example "C1,C2".
                    ShippingOrderOperationLog(packingModel.SHIPPING_ORDER_ID, CartonNos);
                    SaveCancelReviewMessage(packingModel.SHIPPING_PACKING_ID, packingModel.SHIPPING_ORDER_ID);
                    _unitofWorkWrap.Commit();
                    results.Add(new DTO.Other.SyncResult
                    {
                        DATA_ID = packingIds[0],
                        IS_OK = "Y",
                    });
                }
                else if (packingIds.Count < 1 && CartonNos.Count > 0)
                {
                    // Cartons-only mode: the packing list is looked up from each carton row.
                    foreach (var cartonNo in CartonNos)
                    {
                        var oldShippingPackingDetail = _repo.Get<Model.Models.shipping_packing_detail>(x => x.CARTON_NO == cartonNo);
                        if (oldShippingPackingDetail.CARTON_STATUS == DTO.Enum.CartonStatus.Hands)
                        {
                            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_001090"));
                        }
                    }
                    // Remembers which packing ids already have a cancel-review message, so a list
                    // with several cancelled cartons gets only one.
                    HashSet<string> resultPacking = new HashSet<string>();
                    // These rows are read before any carton is removed. They drive both the
                    // per-carton loop and the grouping by order below.
                    var shippingpackingDetails = _repo.GetByQuery<Model.Models.shipping_packing_detail>(s => CartonNos.Contains(s.CARTON_NO));
                    foreach (var item in shippingpackingDetails)
                    {
                        // Each carton is cancelled on its own. A list's totals therefore drop
                        // carton by carton, and its header is deleted when its last carton goes.
                        CancelPackingReviewByCartonNo(item.SHIPPING_PACKING_ID, new List<string> { item.CARTON_NO }, loginuser, userssid, wh);

                        // The header is read after the carton was removed. If that removal deleted
                        // the header, this lookup runs against the deleted row.
                        var packOrder = _repo.GetByID<Model.Models.shipping_packing>(item.SHIPPING_PACKING_ID);
                        serialServiceNew.CancelReveiw(packOrder.SHIPPING_ORDER_ID, new List<string> { item.CARTON_NO });
                        if (!resultPacking.Contains(item.SHIPPING_PACKING_ID))
                        {
                            SaveCancelReviewMessage(packOrder.SHIPPING_PACKING_ID, packOrder.SHIPPING_ORDER_ID);
                        }
                        resultPacking.Add(item.SHIPPING_PACKING_ID);
                    }

                    // Groups the carton rows by order, so each order gets one log entry that lists
                    // its distinct carton numbers.
                    var packingsGroup = shippingpackingDetails.GroupBy(a => a.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList());
                    foreach (var shippingOrderid in packingsGroup)
                    {
                        ShippingOrderOperationLog(shippingOrderid.Key, shippingOrderid.Value.Select(a => a.CARTON_NO).Distinct().ToList());
                    }
                    _unitofWorkWrap.Commit();
                    // One result covers all cartons, with DATA_ID as the joined numbers, for
                    // example "C1,C2".
                    results.Add(new DTO.Other.SyncResult
                    {
                        DATA_ID = string.Join(",", CartonNos),
                        IS_OK = "Y",
                    });
                }
                // These run only when no branch threw. OperationLog receives packingIds, which is
                // empty in cartons-only mode.
                SendMessage(_unity);
                OperationLog(packingIds, "OutboundInfoService_000416", "SHIPPING_PACKAGE", true);
            }
            catch (Exception ex)
            {
                // The failure entry has an empty DATA_ID and carries only the exception message.
                results.Add(new DTO.Other.SyncResult
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
            }

            return results;
        }

        /// <summary>
        /// Starts MessageTool.SendMsgToBuyer through TaskContextWithWh built on the given context;
        /// the value RunAsync returns is not kept.
        /// </summary>
        public static void SendMessage(Quantum.Framework.IWmsWorkContext unity)
        {
            new TaskContextWithWh(unity).RunAsync(Tools.MessageTool.SendMsgToBuyer);
        }

        /// <summary>
        /// Removes the given cartons from one packing list. It then either subtracts their quantity
        /// and count from the header or deletes the header when no cartons would remain, and
        /// finally gives back reviewed quantity on the order's pick rows. It does not commit; the
        /// caller does.
        /// </summary>
        private void CancelPackingReviewByCartonNo(string packingId, List<string> CartonNos, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO user, string userssid, SCM.RoleManage.DTO.WHConfigQueryDTO wh)
        {
            var packingModel = _repo.GetByID<Model.Models.shipping_packing>(packingId);
            var shippingOrderId = packingModel.SHIPPING_ORDER_ID;
            _function.CheckShippingOrderStatus(_unity, shippingOrderId, DTO.Enum.OrderOptionStep.Review, true, true, null, true);
            // The SKU lines of the removed cartons are read before the deletes, because their
            // PACKING_QTY drives the pick-row updates at the end.
            var cns = _repo.GetByQuery<Model.Models.shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID && CartonNos.Contains(q.CARTON_NO));
            var cs = _repo.GetByQuery<Model.Models.shipping_packing_detail>(n => n.SHIPPING_PACKING_ID == packingModel.SHIPPING_PACKING_ID);
            // `cs` holds every carton of the list; `cs2` holds only the requested cartons that
            // exist in it.
            var cs2 = cs.Where(w => CartonNos.Contains(w.CARTON_NO)).ToList();

            // None of the requested cartons is on this list, so the call throws and names them
            // all.
            if (cs2.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_000386") + ":" + string.Join(",", CartonNos));
            }
            #region 删除/修改发货装箱单信息数据
            foreach (var cartonNo in CartonNos)
            {
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PACKING_DETAIL_LIST", new List<string> { "SHIPPING_PACKING_ID", "CARTON_NO" }, new List<string> { packingModel.SHIPPING_PACKING_ID, cartonNo });
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PACKING_DETAIL", new List<string> { "SHIPPING_PACKING_ID", "CARTON_NO" }, new List<string> { packingModel.SHIPPING_PACKING_ID, cartonNo });
            }

            // Example: two removed cartons with CARTON_QTY 5 and null give 5 and a count of 2,
            // which are then subtracted from the header totals.
            decimal totalPackingQty = cs2.Sum(n => n.CARTON_QTY.GetValueOrDefault());
            if (totalPackingQty < 0) { totalPackingQty = 0; }
            int totalCartonCount = cs2.Count;
            if (totalCartonCount < 0) { totalCartonCount = 0; }
            // The numbers are formatted into the SQL text; the packing id is bound as @packingId,
            // which both statements use.
            string xsql = string.Format(@"UPDATE SHIPPING_PACKING SET TOTAL_PACKING_QTY = TOTAL_PACKING_QTY - {0},TOTAL_CARTON_COUNT = TOTAL_CARTON_COUNT - {1} WHERE SHIPPING_PACKING_ID = @packingId;", totalPackingQty, totalCartonCount);
            // The header is deleted when every carton of the list is being removed. Example: with
            // 3 cartons, removing 3 deletes the header, while removing 1 lowers the totals and
            // sets PartReviewed.
            if (cs.Count == 0 || cs.Count == totalCartonCount)
            {
                CommonMethod.ExecuteDeleteSqlCommand(_unitofWork, "SHIPPING_PACKING", "SHIPPING_PACKING_ID", packingModel.SHIPPING_PACKING_ID);
            }
            else
            {
                xsql += string.Format(@"UPDATE SHIPPING_PACKING SET PACKING_STATUS_SC = {0} WHERE SHIPPING_PACKING_ID = @packingId;", DTO.Enum.OrderStatus.PartReviewed);
            }
            // A provider-specific parameter is made from the context's own connection, so it
            // matches the command that ExecSql runs.
            var packingIdParameter = _unitofWork.DataContext.Database.GetDbConnection().CreateCommand().CreateParameter();
            packingIdParameter.ParameterName = "@packingId";
            packingIdParameter.Value = packingModel.SHIPPING_PACKING_ID;
            CommonMethod.ExecSql(_unitofWork.DataContext, xsql, packingIdParameter);
            #endregion
            #region 查询拣货明细
            // Every pick row of the order is loaded through the tracked DataContext; the rows are
            // filtered by SKU below.
            var pDetails = _unitofWork.DataContext.shipping_pick_detail.Where(q => q.SHIPPING_ORDER_ID == packingModel.SHIPPING_ORDER_ID).ToList();
            #endregion

            #region 更新拣货单数据
            if (cns.Count > 0)
            {
                var skuids = cns.Select(n => n.SKU_ID).Distinct().ToList();
                var skuList = pDetails.Where(w => skuids.Contains(w.SKU_ID)).ToList();
                foreach (var item in skuids)
                {
                    // `pQty` is the total packed quantity of this SKU in the removed cartons. It
                    // is spread over the SKU's pick rows in order until it is used up.
                    var pQty = cns.Where(s => s.SKU_ID == item).Sum(n => n.PACKING_QTY);
                    foreach (var pd in skuList.Where(w => w.SKU_ID == item).ToList())
                    {
                        // Pick rows with nothing reviewed are skipped, because there is nothing to
                        // give back.
                        if (pd.REVIEWED_QTY != 0)
                        {
                            var reviewedQty = pd.REVIEWED_QTY;
                            // The reviewed quantity is divided by PACK_QTY before it is compared
                            // with `pQty`. Example: REVIEWED_QTY 24 with PACK_QTY 12 gives 2.
                            reviewedQty = reviewedQty / pd.PACK_QTY;

                            // If this row can absorb what is left, it gets the remaining `pQty`,
                            // and the break ends this SKU's rows. Example: 2 ≥ 2 passes 2.
                            if (reviewedQty >= pQty)
                            {
                                reviewService.UpdatePickDetialStatusAsync(pd.SHIPPING_ORDER_ID, pd.PICK_ID, pQty.GetValueOrDefault(), user, userssid, null, DTO.Enum.OrderStatus.Picked, wh, 0, false, true);
                                break;
                            }
                            else
                            {
                                // Otherwise the remainder comes from CommonMethod.GetDecReduce,
                                // and this row is updated with quantity 0 before the next row is
                                // tried.
                                pQty = CommonMethod.GetDecReduce(pQty, reviewedQty);
                                reviewService.UpdatePickDetialStatusAsync(pd.SHIPPING_ORDER_ID, pd.PICK_ID, 0, user, userssid, null, DTO.Enum.OrderStatus.Picked, wh, 0, false, true);
                            }
                        }
                    }
                }
            }

            #endregion
        }

        #endregion

        #region 发货装箱单取消称重
        /// <summary>
        /// Resets weighed cartons to Complete and recomputes the status of the packing list, the
        /// order and the weight process step. One "Y" entry is added per matched carton, and all of
        /// them carry the same joined carton list. With packing ids only, their cartons are
        /// appended to the caller's list. When cartons are given, the packing ids are not read at
        /// all.
        /// </summary>
        public List<DTO.Other.SyncResult> CancelPackingWeight(List<string> packingIds, List<string> CartonNos)
        {
            List<DTO.Other.SyncResult> results = new List<DTO.Other.SyncResult>();
            var loginuser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
            var userssid = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID();

            var wh = _unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
            try
            {
                if (packingIds.Count > 0 && CartonNos.Count < 1)
                {
                    // Packing-id mode: the ids are expanded to their carton numbers, and those are
                    // appended to the list the caller passed in.
                    var CartonNosFrome = _repo.GetByQuery<Model.Models.shipping_packing_detail>(s => packingIds.Contains(s.SHIPPING_PACKING_ID)).Select(s => s.CARTON_NO).Distinct().ToList();
                    CartonNos.AddRange(CartonNosFrome);
                }
                // Removes duplicate carton numbers. From here on `CartonNos` is a new list, so the
                // caller's list is not changed again.
                CartonNos = CartonNos.Distinct().ToList();
                var shippingpackingDetail = _repo.GetByQuery<Model.Models.shipping_packing_detail>(s => CartonNos.Contains(s.CARTON_NO));
                var packingIDs = shippingpackingDetail.Select(s => s.SHIPPING_PACKING_ID).Distinct().ToList();
                // Every carton of the affected lists is loaded, not just the requested ones,
                // because the status check below has to see cartons that are still weighed.
                var allshippingpackingDetail = _repo.GetByQuery<Model.Models.shipping_packing_detail>(s => packingIDs.Contains(s.SHIPPING_PACKING_ID));

                // Every affected order is checked for the weight step before any row changes, so
                // one failing order aborts the request without updates.
                foreach (var shippingOrderid in allshippingpackingDetail.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList())
                {
                    _function.CheckShippingOrderStatus(_unity, shippingOrderid, DTO.Enum.OrderOptionStep.Weight, true, true, null, true);

                }
                foreach (var item in allshippingpackingDetail)
                {
                    if (CartonNos.Contains(item.CARTON_NO))
                    {
                        var packingId = item.SHIPPING_PACKING_ID;
                        var shippingOrderid = item.SHIPPING_ORDER_ID;
                        #region 更新发货装箱明细数据
                        // Only cartons in Weight status are reset; a requested carton in any other
                        // status is left unchanged but still gets its status step below.
                        if (item.CARTON_STATUS == DTO.Enum.CartonStatus.Weight)
                        {
                            item.CARTON_WEIGHT = 0;
                            item.CARTON_STATUS = DTO.Enum.CartonStatus.Complete;
                            item.IS_WEIGHT = "N";
                            item.WEIGHT_BY = "";
                            item.WEIGHT_DATE = null;
                            _repo.Update(item);
                        }
                        #endregion

                        var packingModel = _repo.GetByID<Model.Models.shipping_packing>(packingId);
                        var shippingOrderModel = _repo.GetByID<Model.Models.shipping_order>(shippingOrderid);

                        #region 判断状态
                        // This reads the in-memory rows, where cartons handled earlier already
                        // show "N". Example: with cartons A and B both weighed, cancelling A
                        // leaves B as "Y" and gives PartWeighted. Cancelling both sets
                        // PartWeighted on A's pass and Reviewed on B's pass, and the last write
                        // stands.
                        if (allshippingpackingDetail.Where(s => s.SHIPPING_PACKING_ID == packingId && s.IS_WEIGHT == "Y").ToList().Any())
                        {
                            packingModel.PACKING_STATUS_SC = DTO.Enum.OrderStatus.PartWeighted;
                            shippingOrderModel.ORDER_STATUS_SC = DTO.Enum.OrderStatus.PartWeighted;
                        }
                        else
                        {
                            packingModel.PACKING_STATUS_SC = DTO.Enum.OrderStatus.Reviewed;
                            shippingOrderModel.ORDER_STATUS_SC = DTO.Enum.OrderStatus.Reviewed;
                        }
                        #endregion

                        #region 更新发货单加工单

                        // The order's process steps are sorted by SEQ_NO; the weight step is taken
                        // from them, and the full list feeds GetOperationFlowStatus.
                        var processLists = _repo.GetByQuery<Model.Models.shipping_process_list>(d => d.ORDER_ID == shippingOrderid).OrderBy(o => o.SEQ_NO).ToList();
                        var processList = processLists.Find(q => q.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Weight);
                        if (processList != null)
                        {
                            // Reviewed moves the weight step back to New with no dates.
                            // PartWeighted keeps it Processing and sets a start date only if it
                            // had none.
                            if (shippingOrderModel.ORDER_STATUS_SC == DTO.Enum.OrderStatus.Reviewed)
                            {
                                processList.PROCESS_STATUS = DTO.Enum.ProcessStatus.New;
                                processList.EXECUTE_E_DATE = null;
                                processList.EXECUTE_B_DATE = null;
                            }
                            else if (shippingOrderModel.ORDER_STATUS_SC == DTO.Enum.OrderStatus.PartWeighted)
                            {
                                processList.PROCESS_STATUS = DTO.Enum.ProcessStatus.Processing;
                                processList.EXECUTE_B_DATE = processList.EXECUTE_B_DATE == null ? DateTime.Now : processList.EXECUTE_B_DATE;
                            }

                            // The order's flow status is recomputed from the process steps with
                            // "OT".
                            var model = _repo.GetByID<Model.Models.shipping_process>(shippingOrderid);
                            model.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(packingModel.SHIPPING_ORDER_ID, model.ORDER_OPERATION_FLOW, processLists, "OT");
                        }
                        #endregion

                        AutoFillModelData(shippingOrderModel);
                        results.Add(new DTO.Other.SyncResult
                        {
                            DATA_ID = string.Join(",", CartonNos),
                            IS_OK = "Y",
                        });
                    }
                }
                // One commit covers every carton of the request; an exception before it reaches
                // the catch without committing.
                _unitofWork.Commit();
                // The log lists the packing ids found from the cartons, so it is also written in
                // carton-only mode.
                OperationLog(packingIDs.Distinct().ToList(), "OutboundInfoService_000417", "SHIPPING_PACKAGE", true);
            }
            catch (Exception ex)
            {
                results.Add(new DTO.Other.SyncResult
                {
                    DATA_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = ex.Message
                });
            }
            return results;
        }


        #endregion

        #region Field
        /// <summary>
        /// 初始化Unity的各种属性: every dependency comes from the same work context.
        /// </summary>
        private void InitUnity()
        {
            _unitofWork = _unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
            _unitofWorkWrap = _unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            _repo = _unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            _outboundService = _unity.Resolve<OutboundInfoService>();
            reviewService = _unity.Resolve<ReviewService>();
            _function = _unity.Resolve<SCM.WMS7.Service.Outbound.OutboundFunction>();
            _outboundCommonMethod = _unity.Resolve<SCM.WMS7.Service.Outbound.OutboundCommonMethod>();
            _reviewPackingRuleService = _unity.Resolve<ReviewPackingRuleService>();
            _cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();
            _nextNumberGenService = _unity.Resolve<NextNumGenService>();
            // The warehouse config used for number generation by AddPacking, AddPackingDetail and
            // AddEmptyPackingDetail, and by the status calls of UpdateShippingOrderDetails.
            _whModel = _unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
            messageTool = _unity.Resolve<MessageTool>();
        }

        /// <summary>
        /// 操作记录日志 (as WaveStockupService.OperationLog): saved at once unless isCommit is false;
        /// a logging failure never fails the caller's operation.
        /// </summary>
        private void OperationLog(List<string> ids, string type, string operationType = "SHIPPING_PACKAGE", bool isCommit = true)
        {
            try
            {
                var service = _unity.Resolve<SCM.WMS7.Service.IService.IShippingOperationService>();
                service.AddOperationInfoNew(ids, string.Empty, "Outbound_000488", string.Empty, type, operationType, CommonMethod.GetWhGid(_unity));
                // The operation is inserted before the optional Save, so with isCommit false the
                // entry is left to a later save.
                service.InsertOperation();
                if (isCommit)
                {
                    service.Save();
                }
            }
            catch (Exception ex)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogDebug(ex.Message);
            }
        }

        /// <summary>
        /// 取消复核的出库单操作记录 (the entry ReviewService writes when it cancels a review), with
        /// the cancelled cartons as its text.
        /// </summary>
        private void ShippingOrderOperationLog(string shippingOrderId, List<string> cartonNos)
        {
            // A null carton list becomes empty text instead of throwing.
            _outboundCommonMethod.ShippingOrderOperationNew(shippingOrderId, string.Empty, "Outbound_000112", string.Join(",", cartonNos ?? new List<string>()), "OutboundInfoService_000381", _unity);
        }

        /// <summary>
        /// 取消复核标准消息 (as ReviewService does): saved with the caller's unit of work, only when
        /// the ORDER_CANCEL_REVIEW event is subscribed.
        /// </summary>
        private void SaveCancelReviewMessage(string shippingPackingId, string shippingOrderId)
        {
            // The event code is registered before IsRegisterPostStandardEventLog is read, and that
            // flag decides whether a message is built.
            messageTool.RegisterStandardPostEventCode(StandardPostEventCode.ORDER_CANCEL_REVIEW);
            if (!messageTool.IsRegisterPostStandardEventLog)
            {
                return;
            }
            var requestDto = new SCM.Message.DTO.WMSDTO.CancelReviewMessageDTO();
            requestDto.SHIPPING_ORDER_ID = shippingOrderId;
            requestDto.SHIPPING_PACKING_ID = shippingPackingId;
            // The warehouse gid fills both whgid and WH_ID.
            requestDto.whgid = CommonMethod.GetWhGid(_unity);
            requestDto.WH_ID = CommonMethod.GetWhGid(_unity);
            // OWNER_ID stays null when the order row is not found.
            requestDto.OWNER_ID = _repo.GetByID<Model.Models.shipping_order>(shippingOrderId)?.OWNER_ID;
            messageTool.SaveStandardPostEventLog(requestDto, shippingOrderId);
        }

        /// <summary>
        /// 订单拦截: runs the shipping order interception rules on the packing list's order (as
        /// ReviewService does before it reviews a carton).
        /// </summary>
        private void InterceptOrder()
        {
            // Needs a selected packing list: the order id comes from `_shippingPackingOrder`.
            var orderInterceptionManager = _unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager>();
            orderInterceptionManager.Init(SCM.WMS7.DTO.Enum.Module.SHIPPING);
            orderInterceptionManager.SetProvide(_unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.Provide.IOutboundProcessDataProvide>());
            orderInterceptionManager.Intercept(_shippingPackingOrder.SHIPPING_ORDER_ID);
        }

        /// <summary>货品复核互斥服务 (resolved on first use).</summary>
        private SkuReviewMutexService SkuMutexService => _skuMutexService ??= _unity.Resolve<SkuReviewMutexService>();

        /// <summary>
        /// The work context from the constructor. Every service and repository here, and those
        /// resolved later, come from it.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext _unity;

        private Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> _unitofWork;

        private UnitOfWorkWrap<Model.Models.scmwmsContext> _unitofWorkWrap;

        private Quantum.FrameWorkCore.EFEx.CrudRepositoryBase _repo;

        private OutboundInfoService _outboundService;

        private ReviewService reviewService;

        private SCM.WMS7.Service.Outbound.OutboundFunction _function;

        private SCM.WMS7.Service.Outbound.OutboundCommonMethod _outboundCommonMethod;

        /// <summary>
        /// The SKU last scanned. Only Scan sets it; GetSkus and CheckSkuMutex read it.
        /// </summary>
        private string _skuId;

        /// <summary>
        /// The current carton, set by Scan or SetCarton and read by the rule, mutex and
        /// OneKeyReview steps.
        /// </summary>
        private string _cartonNo;

        /// <summary>
        /// Waybill for the carton OneKeyReview writes. When it is empty, the packing list's own
        /// waybill is used.
        /// </summary>
        private string _waybillNo;

        /// <summary>
        /// Cache behind PackingDetailLists; SetOrder resets it to null.
        /// </summary>
        private List<Model.Models.shipping_packing_detail_list> _packingDetailList;

        /// <summary>
        /// The order the pick, order and order-detail lazy properties load by. Scan and SetOrder
        /// both set it.
        /// </summary>
        private string _orderId;

        /// <summary>
        /// 装箱单
        /// </summary>
        private Model.Models.shipping_packing _shippingPackingOrder;

        /// <summary>
        /// 装箱单明细
        /// </summary>
        private List<Model.Models.shipping_packing_detail> _shippingPackingDetails;

        private ReviewPackingRuleService _reviewPackingRuleService;

        /// <summary>
        /// Rules of the current list's owner, loaded once by ReviewPackingRules. SetOrder does not
        /// reset it.
        /// </summary>
        private List<Model.Models.review_packing_rule> _reviewPackingRuleDatas;

        private CacheOwnerInfo _cacheOwnerInfo;

        private NextNumGenService _nextNumberGenService;

        private RoleManage.DTO.WHConfigQueryDTO _whModel;

        /// <summary>
        /// The carton being written. AddPackingDetail and AddPackingDetailList set it, and
        /// CheckNoExistDetail checks it.
        /// </summary>
        private Model.Models.shipping_packing_detail _shippingPackingDetail;

        /// <summary>
        /// Pick rows a review may consume. SetReviewPickData sets them; otherwise
        /// CanReviewPickDatas fills them from AllPickDetails.
        /// </summary>
        private List<Model.Models.shipping_pick_detail> _canReviewPickDatas;

        /// <summary>
        /// Per-pick-row quantities given by the caller. When it is set, OneKeyReview takes
        /// GeneratePackingDetails instead of reviewing each row's full outstanding quantity.
        /// </summary>
        private Dictionary<Model.Models.shipping_pick_detail, decimal> _shippingPickDetailDic;

        private Model.Models.shipping_order _shippingOrder;

        private List<Model.Models.shipping_order_detail> _shippingOrderDetails;

        /// <summary>
        /// Cache behind AllPickDetails; SetOrder resets it to null.
        /// </summary>
        private List<Model.Models.shipping_pick_detail> _allPickDatas;

        private SkuReviewMutexService _skuMutexService;

        /// <summary>
        /// Carton type that OneKeyReview writes onto the new carton. It is set by SetCartonType.
        /// </summary>
        private string _cartonType;

        private MessageTool messageTool;
        /// <summary>
        /// Set through setUDFSettingDTO and read only by SetCreateOrder.
        /// </summary>
        private SCM.WMS7.DTO.Api.UDFSettingDTO udfSettingDto;

        #endregion

        #region 属性

        /// <summary>
        /// The packing list SetOrder selected; it is null until a lookup finds one.
        /// </summary>
        public Model.Models.shipping_packing ShippingPackingOrder
        {
            get
            {
                return _shippingPackingOrder;
            }
        }

        #endregion

        #region 发货装箱单


        /// <summary>
        /// Selects a list by packing id first. Failing that, it looks up the order's own list, and
        /// then a list that names the order in shipping_packing_order_list. If nothing is found it
        /// selects null and clears the caches. When both ids are empty, nothing changes and the
        /// previous selection stays.
        /// </summary>
        public void SetOrder(string shippingOrderId, string shippingPackingId)
        {
            if (!string.IsNullOrEmpty(shippingPackingId))
            {
               
                SetOrder(_repo.GetByID<Model.Models.shipping_packing>(shippingPackingId));
            }
            else if (!string.IsNullOrEmpty(shippingOrderId))
            {
                
                var packingOrder = _repo.Get<Model.Models.shipping_packing>(q => q.SHIPPING_ORDER_ID == shippingOrderId);
                if (packingOrder == null)
                {
                    shippingPackingId = _repo.Get<Model.Models.shipping_packing_order_list>(q => q.SHIPPING_ORDER_ID == shippingOrderId)?.SHIPPING_PACKING_ID;
                    if (!string.IsNullOrEmpty(shippingPackingId))
                    {
                        SetOrder(_repo.GetByID<Model.Models.shipping_packing>(shippingPackingId));
                    }
                    else

                        SetOrder(null);
                }
                else
                {
                    SetOrder(packingOrder);
                }
            }
        }
        /// <summary>
        /// 设置当前工作订单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void SetCreateOrder(string shippingOrderId)
        {
            // Tries to select the order's existing list. If there is none, a New list with zero
            // totals is built from the order's data and inserted through AddPacking; otherwise
            // only the UDF settings are applied to the existing list.
            SetOrder(shippingOrderId, null);
            if (_shippingPackingOrder == null)
            {
                var dto = new DTO.Edit.ShippingPackingEditDTO { SHIPPING_ORDER_ID = shippingOrderId, PACKING_STATUS_SC = DTO.Enum.CommonStatus.New.ToString(),
                    
                    TOTAL_PACKING_QTY = 0,
                    TOTAL_CARTON_COUNT = 0,
                    
                    
                    };

                var editDto = GetShippingOrder(shippingOrderId);
                // Order, trade partner, transport and UDF fields are mapped onto the new list's
                // DTO, after its status and zero totals were set above.
                WmsAutoMapper.Mapper.Map(editDto, dto);
                if (udfSettingDto != null)
                {
                    dto.Extend(udfSettingDto, "PACKING_");
                }
                this.AddPacking(dto);
            }
            else
            {
                if (udfSettingDto != null)
                {
                    // Existing list: UDF settings are applied and the row is marked for update,
                    // but nothing here commits.
                    _shippingPackingOrder.Extend(udfSettingDto, "PACKING_");
                    _repo.Update(_shippingPackingOrder);
                }
            }
            
        }


        /// <summary>
        /// Merges the order, trade partner, transport and UDF rows, all keyed by the order id, into
        /// one DTO. Any row that is missing leaves its fields at their defaults; AddPacking reads
        /// SHIPPING_ORDER_ID from it to detect a missing order.
        /// </summary>
        private DTO.Edit.ShippingOrderEditDTO GetShippingOrder(string shippingorderid)
        {

            var result = new DTO.Edit.ShippingOrderEditDTO();
            //发货单表
            var shippingOrderModel = _repo.GetByID<Model.Models.shipping_order>(shippingorderid);
            if (shippingOrderModel != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrderModel, result);
            }
            //发货单贸易伙伴
            var shippingOrderTradeModel = _repo.GetByID<Model.Models.shipping_trade_partner>(shippingorderid);
            if (shippingOrderTradeModel != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrderTradeModel, result);
            }
            //发货单运输信息
            var shippingOrderTransportModel = _repo.GetByID<Model.Models.shipping_transport>(shippingorderid);
            if (shippingOrderTransportModel != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrderTransportModel, result);
            }

            //发货单UDF
            var shippingOrderUdfModel = _repo.GetByID<Model.Models.shipping_udf>(shippingorderid);
            if (shippingOrderUdfModel != null)
            {
                WmsAutoMapper.Mapper.Map(shippingOrderUdfModel, result);
            }


            return result;
        }
        /// <summary>
        /// 设置当前工作订单
        /// </summary>
        /// <param name="packingOrder"></param>
        public void SetOrder(Model.Models.shipping_packing packingOrder)
        {
            // Clears every cached list and the cached order, so the lazy properties reload for the
            // new list. A null argument leaves `_orderId` null too.
            _shippingPackingOrder = packingOrder;
            _orderId = packingOrder?.SHIPPING_ORDER_ID;
            _shippingPackingDetails = null;
            _packingDetailList = null;
            _canReviewPickDatas = null;
            _shippingPickDetailDic = null;
            _shippingOrder = null;
            _shippingOrderDetails = null;
            _allPickDatas = null;
        }

        private void SetDetail(Model.Models.shipping_packing_detail detail)
        {
            _shippingPackingDetail = detail;
        }

        /// <summary>
        /// Requires a SetDetail call first; AddPackingDetailList uses it to reject a carton that
        /// does not exist.
        /// </summary>
        private void CheckNoExistDetail()
        {
            if (_shippingPackingDetail == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_001092"));
            }
        }

        /// <summary>
        /// The three inputs are checked before SetOrder, which then reselects the list by order id.
        /// The mutex check runs every time. The packing-rule check runs only when the owner has
        /// rules and this carton already holds lines.
        /// </summary>
        public void Scan(string skuid, string cartonNo, string orderid)
        {
            _skuId = skuid;
            _cartonNo = cartonNo;
            _orderId = orderid;
            CheckScan();
            SetOrder(orderid, null);
            CheckSkuMutex();
            if (!CheckReviewPackingRule())
            {
                return;
            }
            if (!CheckPackingDetailList())
            {
                return;
            }
            ReviewPackingRuleCheck();
        }

        /// <summary>
        /// 复核打包规则校验
        /// </summary>
        public void ReviewPackingRuleCheck()
        {
            // For each rule, every dynamic filter that matches at least one SKU flips `result`, so
            // a rule passes only when exactly one of its two filters matches. Example: the effect
            // filter matches and the constraint filter does not, which passes. Both match, or
            // neither matches, and the rule throws with its id. An empty filter counts as no
            // match.
            var skus = GetSkus();
            var skuClassIds = skus.Select(s => s.SKU_CLASS_ID).Distinct().ToList();

            var skuClass = GetSkuClassDatas(skuClassIds);
            var datas = new List<DTO.Edit.RuleCheckEditDTO>();
            foreach (var item in skus)
            {
                // Each SKU DTO is turned into a rule-check row, and its class fields are mapped
                // onto the same row when the class is found.
                var data = WmsAutoMapper.Mapper.Map<DTO.Edit.SkuEditDTO, DTO.Edit.RuleCheckEditDTO>(item);
                var itemskuClass = skuClass.FirstOrDefault(f => f.SKU_CLASS_ID == item.SKU_CLASS_ID);
                if (itemskuClass != null)
                {
                    WmsAutoMapper.Mapper.Map<DTO.Edit.SkuClassEditDTO, DTO.Edit.RuleCheckEditDTO>(itemskuClass, data);
                }
                datas.Add(data);
            }

            foreach (var rule in ReviewPackingRules)
            {
                var result = false;
                _reviewPackingRuleService.SetRule(rule);
                var effectStr = _reviewPackingRuleService.GetEffectFilterRuleStr();
                if (!string.IsNullOrEmpty(effectStr))
                {
                    // The filter text is a dynamic LINQ predicate evaluated over the rule-check
                    // rows.
                    if (datas.Where(effectStr).Any())
                    {
                        result = !result;
                    }
                }
                var constraintStr = _reviewPackingRuleService.GetConstraintFilterRuleStr();
                if (!string.IsNullOrEmpty(constraintStr))
                {
                    if (datas.Where(constraintStr).Any())
                    {
                        result = !result;
                    }
                }
                if (!result)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000388"), rule.REVIEW_PACKING_RULE_ID));
                }
            }
        }

        private List<DTO.Edit.SkuClassEditDTO> GetSkuClassDatas(List<string> skuClassIds)
        {
            return WmsAutoMapper.Mapper.Map<List<Model.Models.sku_class>, List<DTO.Edit.SkuClassEditDTO>>(_repo.GetByQuery<Model.Models.sku_class>(q => skuClassIds.Contains(q.SKU_CLASS_ID)).ToList());
        }

        private List<DTO.Edit.SkuEditDTO> GetSkus()
        {
            // The SKUs already in the current carton plus the scanned one are added to the owner
            // cache first, so the cache holds them when it is read.
            var skuids = PackingDetailLists.Where(w => w.CARTON_NO == _cartonNo).Select(s => s.SKU_ID).Distinct().ToList();
            skuids.Add(_skuId);
            _cacheOwnerInfo.AddSkus(_shippingPackingOrder.OWNER_ID, skuids.Distinct().ToArray());
            // The DTOs are built from everything the cache returns for the owner, with rule, UDF,
            // barcode and alias data mapped onto each one.
            var skus = _cacheOwnerInfo.GetSkus(_shippingPackingOrder.OWNER_ID);
            var editDtos = new List<DTO.Edit.SkuEditDTO>();
            foreach (var s in skus)
            {
                var editDto = new DTO.Edit.SkuEditDTO();
                WmsAutoMapper.Mapper.Map(s, editDto);
                var skuRule = _cacheOwnerInfo.GetSkuRule(s.OWNER_ID, s.SKU_ID);
                WmsAutoMapper.Mapper.Map(skuRule, editDto);
                var skuUdf = _cacheOwnerInfo.GetSkuUdf(s.OWNER_ID, s.SKU_ID);
                WmsAutoMapper.Mapper.Map(skuUdf, editDto);
                var barcode = _cacheOwnerInfo.GetSkuBarcode(s.OWNER_ID, s.SKU_ID);
                WmsAutoMapper.Mapper.Map(barcode, editDto);
                var skuAlias = _cacheOwnerInfo.GetSkuAlias(s.OWNER_ID, s.SKU_ID);
                WmsAutoMapper.Mapper.Map(skuAlias, editDto);
                editDtos.Add(editDto);
            }
            return editDtos;
        }


        /// <summary>
        /// False when the owner has no rules, which makes Scan stop before the rule check.
        /// </summary>
        private bool CheckReviewPackingRule()
        {
            if (ReviewPackingRules != null && ReviewPackingRules.Any())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// True only when the current carton already has SKU lines on this list; a new carton skips
        /// the rule check.
        /// </summary>
        private bool CheckPackingDetailList()
        {
            if (PackingDetailLists != null && PackingDetailLists.Any(a => a.CARTON_NO == _cartonNo))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loaded once for the owner of whichever list is current at the first read, and kept after
        /// that.
        /// </summary>
        private List<Model.Models.review_packing_rule> ReviewPackingRules
        {
            get
            {
                if (_reviewPackingRuleDatas == null)
                {
                    _reviewPackingRuleDatas = _reviewPackingRuleService.GetReviewPackingRuleByOwnerID(_shippingPackingOrder.OWNER_ID);
                }
                return _reviewPackingRuleDatas;
            }
        }


        /// <summary>
        /// 检查扫描数据
        /// </summary>
        private void CheckScan()
        {
            // Each missing scan input throws its own message, in the order SKU, carton, order.
            if (string.IsNullOrEmpty(_skuId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000389"));
            }

            if (string.IsNullOrEmpty(_cartonNo))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000390"));
            }

            if (string.IsNullOrEmpty(_orderId))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("Outbound_000391"));
            }
        }

        /// <summary>
        /// Carton rows of the current list, loaded on first read. It needs a selected list.
        /// </summary>
        private List<Model.Models.shipping_packing_detail> PackingDetails
        {
            get
            {
                if (_shippingPackingDetails == null)
                {
                    _shippingPackingDetails = _repo.GetByQuery<Model.Models.shipping_packing_detail>(q => q.SHIPPING_PACKING_ID == _shippingPackingOrder.SHIPPING_PACKING_ID);
                }
                return _shippingPackingDetails;
            }
        }

        /// <summary>
        /// SKU lines of the current list, loaded on first read. GetSkus, CheckPackingDetailList and
        /// CheckSkuMutex filter them by carton.
        /// </summary>
        private List<Model.Models.shipping_packing_detail_list> PackingDetailLists
        {
            get
            {
                if (_packingDetailList == null)
                {
                    _packingDetailList = _repo.GetByQuery<Model.Models.shipping_packing_detail_list>(q => q.SHIPPING_PACKING_ID == _shippingPackingOrder.SHIPPING_PACKING_ID);
                }
                return _packingDetailList;
            }
        }


        /// <summary>
        /// 检查单据是否存在
        /// </summary>
        private void CheckExist()
        {
            // Throws when a list is already selected; the message is built from `_orderId`.
            if (_shippingPackingOrder != null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("装箱单号" + _orderId + ",已存在"));
            }
        }

        /// <summary>
        /// 检查单据是否存在
        /// </summary>
        private void CheckNoExist()
        {
            // OneKeyReview calls this first, so everything after it can rely on
            // `_shippingPackingOrder` being set.
            if (_shippingPackingOrder == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("装箱单号" + _orderId + ",不存在"));
            }
        }

        private void CheckPackingMode()
        {
            // One-step review is refused for lists in bulk review mode.
            if (_shippingPackingOrder.PACKING_REVIEW_MODE == EnumExtensions.Ordinal(DTO.Enum.PackingReviewMode.BulkReview))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("装箱单号" + _orderId + "复核模式[" + DTO.Enum.PackingReviewMode.BulkReview.GetDescription() + "]不支持一键复核"));
            }
        }

        /// <summary>
        /// 新增装箱单
        /// </summary>
        /// <param name="eidtDto"></param>
        /// <returns></returns>
        public string AddPacking(DTO.Edit.ShippingPackingEditDTO eidtDto)
        {
            // The list carries its order's owner and customer where the caller gives none (as SetCreateOrder maps the
            // order onto it); an order that does not exist has no packing list.
            var order = GetShippingOrder(eidtDto.SHIPPING_ORDER_ID);
            // A null order id in the merged DTO means no order row was mapped, so the list is
            // refused.
            if (order.SHIPPING_ORDER_ID == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("ReviewService_000037"), eidtDto.SHIPPING_ORDER_ID));
            }
            // Owner and customer are copied from the order only when the caller left them null.
            eidtDto.OWNER_ID ??= order.OWNER_ID;
            eidtDto.CUSTOMER_ID ??= order.CUSTOMER_ID;
            if (string.IsNullOrEmpty(eidtDto.SHIPPING_PACKING_ID))
            {
                // A new list number is generated when none is given.
                eidtDto.SHIPPING_PACKING_ID = _nextNumberGenService.GenNextNumStr("SHIPPING_PACKING", _whModel);
            }
            if (eidtDto.packingdetail != null && eidtDto.packingdetail.Any())
            {
                // When cartons are given, the list starts at status "15" with a carton count equal
                // to the number of carton DTOs.
                eidtDto.TOTAL_CARTON_COUNT = eidtDto.packingdetail.Count();
                eidtDto.PACKING_STATUS_SC = "15";
                foreach (var item in eidtDto.packingdetail)
                {
                    #region ShippingPackingDetailEditDTO

                    item.SHIPPING_PACKING_ID = eidtDto.SHIPPING_PACKING_ID;
                    item.CARTON_STATUS = DTO.Enum.CartonStatus.Complete;
                    // The carton quantity is the sum of its lines. This Sum runs before the null
                    // check below, so packingdetaillist must not be null here.
                    item.CARTON_QTY = item.packingdetaillist.Sum(n => n.PACKING_QTY);
                    item.IS_ACTIVE = "Y";
                    if (string.IsNullOrEmpty(item.CARTON_NO))
                    {
                        // Cartons without a number get a generated one before their lines are
                        // mapped.
                        item.CARTON_NO = _nextNumberGenService.GenNextNumStr("SHIPPING_PACKING_DETAIL", _whModel);
                    }
                    #endregion

                    #region ShippingPackingDetailListEditDTO
                    if (item.packingdetaillist != null && item.packingdetaillist.Any())
                    {
                        var cnDetailLists = new List<Model.Models.shipping_packing_detail_list>();
                        foreach (var cnDetailList in item.packingdetaillist)
                        {
                            if (string.IsNullOrEmpty(cnDetailList.GUID))
                            {
                                // Lines without a GUID get a new one before the mapping, so each
                                // inserted line has one.
                                cnDetailList.GUID = CommonMethod.GenerateGUID();
                            }
                        }
                        //AutoMapper需要这么转换一次，批量插入
                        WmsAutoMapper.Mapper.Map(item.packingdetaillist, cnDetailLists);
                        // Each carton's lines are inserted in a batch when that carton is handled.
                        _repo.BatchInsert(cnDetailLists.ToArray());
                    }
                    #endregion
                }
                // Example: cartons with quantities 3 and 4 give a TOTAL_PACKING_QTY of 7.
                eidtDto.TOTAL_PACKING_QTY = eidtDto.packingdetail.Sum(n => n.CARTON_QTY);
                var packingDetailLists = new List<Model.Models.shipping_packing_detail>();
                //批量插入
                WmsAutoMapper.Mapper.Map(eidtDto.packingdetail, packingDetailLists);
                _repo.BatchInsert(packingDetailLists.ToArray());
            }
            #region shippingPackingEditDTO

            // The header is inserted after the detail batches and committed with them. SetOrder
            // then makes it current and clears every cache.
            _shippingPackingOrder = WmsAutoMapper.Mapper.Map(eidtDto, new Model.Models.shipping_packing());
            _repo.Insert(_shippingPackingOrder);
            #endregion
            _unitofWork.Commit();
            SetOrder(_shippingPackingOrder);
            return eidtDto.SHIPPING_PACKING_ID;
        }

        #region 发货装箱明细


        public string AddPackingDetail(DTO.Edit.ShippingPackingDetailEditDTO eidtDto)
        {
            // Starts at 1 so a new carton raises TOTAL_CARTON_COUNT. Adding to an existing carton
            // sets it to 0 below.
            int totalCartonCount = 1;
            eidtDto.CARTON_STATUS = DTO.Enum.CartonStatus.Complete;
            // Quantity is the sum of the given lines. The Sum runs before the null check, so
            // packingdetaillist must not be null.
            eidtDto.CARTON_QTY = eidtDto.packingdetaillist.Sum(n => n.PACKING_QTY);
            eidtDto.IS_ACTIVE = "Y";
            if (string.IsNullOrEmpty(eidtDto.CARTON_NO))
            {
                eidtDto.CARTON_NO = _nextNumberGenService.GenNextNumStr("SHIPPING_PACKING_DETAIL", _whModel);
            }
            else
            {
                // A given carton number is looked up on this list. When found, the lines below are
                // added to that existing carton.
                _shippingPackingDetail = _repo.Get<Model.Models.shipping_packing_detail>(q => q.SHIPPING_PACKING_ID == eidtDto.SHIPPING_PACKING_ID && q.CARTON_NO == eidtDto.CARTON_NO);
            }
            var dstlist = new List<Model.Models.shipping_packing_detail_list>();
            if (eidtDto.packingdetaillist != null && eidtDto.packingdetaillist.Any())
            {
                foreach (var itemlist in eidtDto.packingdetaillist)
                {
                    if (string.IsNullOrEmpty(itemlist.GUID))
                    {
                        itemlist.GUID = CommonMethod.GenerateGUID();
                    }

                    if (string.IsNullOrEmpty(itemlist.CARTON_NO))
                    {
                        // Lines without a carton number take the carton's number.
                        itemlist.CARTON_NO = eidtDto.CARTON_NO;
                    }
                }
                //AutoMapper需要这么转换一次
                WmsAutoMapper.Mapper.Map(eidtDto.packingdetaillist, dstlist);

                // Audit fields are filled on each mapped line before the batch insert.
                dstlist.ForEach(f => { AutoFillModelData(f); });

                //批量插入
                _repo.BatchInsert(dstlist.ToArray());
            }
            if (_shippingPackingDetail == null)
            {
                _shippingPackingDetail = new Model.Models.shipping_packing_detail();
                WmsAutoMapper.Mapper.Map(eidtDto, _shippingPackingDetail);
                AutoFillModelData(_shippingPackingDetail);
                // The provider set through SetLoadDataProvide can flag a new carton before it is
                // inserted.
                if (dataProvide != null)
                {
                    dataProvide.FlagPackingDetail(_shippingPackingDetail);
                }

                _repo.Insert(_shippingPackingDetail);
            }
            else
            {
                totalCartonCount = 0;
                // Existing carton: the new lines' quantity is added to it, and its status,
                // reviewer and review date are overwritten with the DTO's values.
                _shippingPackingDetail.CARTON_QTY = _shippingPackingDetail.CARTON_QTY + eidtDto.CARTON_QTY;
                _shippingPackingDetail.CARTON_STATUS = eidtDto.CARTON_STATUS;
                _shippingPackingDetail.REVIEW_BY = eidtDto.REVIEW_BY;
                _shippingPackingDetail.REVIEW_DATE = eidtDto.REVIEW_DATE;
                _shippingPackingDetail.IS_ACTIVE = "Y";
                AutoFillModelData(_shippingPackingDetail);
                _repo.Update(_shippingPackingDetail);
            }

            // Needs a selected list. Example: a list holding 10 units in 2 cartons gains a new
            // 3-unit carton and becomes 13 units in 3 cartons; 3 units added to an existing carton
            // give 13 units in 2.
            _shippingPackingOrder.TOTAL_PACKING_QTY = _shippingPackingOrder.TOTAL_PACKING_QTY + eidtDto.CARTON_QTY;
            // The carton count grows by one only when the carton is new.
            _shippingPackingOrder.TOTAL_CARTON_COUNT = _shippingPackingOrder.TOTAL_CARTON_COUNT + totalCartonCount;

            _unitofWork.Commit();
            return eidtDto.SHIPPING_PACKING_ID;
        }
        #endregion
        #region 发货装箱明细-明细

        public string AddPackingDetailList(DTO.Edit.ShippingPackingDetailListEditDTO eidtDto)
        {
            // The carton is looked up by the pair of packing id and carton number, and
            // CheckNoExistDetail throws when it is missing.
            var pDetail = _repo.GetByID<Model.Models.shipping_packing_detail>(eidtDto.SHIPPING_PACKING_ID, eidtDto.CARTON_NO);
            SetDetail(pDetail);
            CheckNoExistDetail();
            var entity = WmsAutoMapper.Mapper.Map(eidtDto, new Model.Models.shipping_packing_detail_list());
            _repo.Insert(entity);
            // The line's quantity is added to both the carton and the selected list before the
            // commit.
            pDetail.CARTON_QTY += eidtDto.PACKING_QTY;
            _shippingPackingOrder.TOTAL_PACKING_QTY += eidtDto.PACKING_QTY;
            _unitofWork.Commit();
            return eidtDto.GUID;
        }

        public List<Model.Models.shipping_packing> Search(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            // Paged query through the repository using the caller's search parameters; the *ToDto
            // methods below map these results.
            return _repo.GetByPage<Model.Models.shipping_packing>(searchParameters).ToList();
        }

        public List<Model.Models.shipping_packing_detail> SearchDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return _repo.GetByPage<Model.Models.shipping_packing_detail>(searchParameters).ToList();
        }

        public List<Model.Models.shipping_packing_detail_list> SearchDetailList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return _repo.GetByPage<Model.Models.shipping_packing_detail_list>(searchParameters).ToList();
        }

        public List<DTO.Query.VPackingDetailListQueryDTO> SearchPackingDetailList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<Model.Models.v_packing_detail_list>, List<DTO.Query.VPackingDetailListQueryDTO>>(_repo.GetByPage<Model.Models.v_packing_detail_list>(searchParameters).ToList());
        }

        public List<DTO.Query.VPackingDetailSkuListQueryDTO> SearchPackingDetailSkuList(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<Model.Models.v_packing_detail_skuList>, List<DTO.Query.VPackingDetailSkuListQueryDTO>>(_repo.GetByPage<Model.Models.v_packing_detail_skuList>(searchParameters).ToList());
        }

        public List<DTO.Edit.ShippingPackingEditDTO> SearchToDto(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<Model.Models.shipping_packing>, List<DTO.Edit.ShippingPackingEditDTO>>(Search(searchParameters));
        }

        public List<DTO.Edit.ShippingPackingDetailEditDTO> SearchDetailToDto(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<Model.Models.shipping_packing_detail>, List<DTO.Edit.ShippingPackingDetailEditDTO>>(SearchDetail(searchParameters));
        }

        public List<DTO.Edit.ShippingPackingDetailListEditDTO> SearchDetailListToDto(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters searchParameters)
        {
            return WmsAutoMapper.Mapper.Map<List<Model.Models.shipping_packing_detail_list>, List<DTO.Edit.ShippingPackingDetailListEditDTO>>(SearchDetailList(searchParameters));
        }

        /// <summary>
        /// Adds a carton in New status with quantity 0. Only the carton count grows, by 1, and the
        /// change is committed at once.
        /// </summary>
        public string AddEmptyPackingDetail(DTO.Edit.ShippingPackingDetailEditDTO eidtDto)
        {
            int totalCartonCount = 1;
            eidtDto.CARTON_STATUS = DTO.Enum.CartonStatus.New;
            eidtDto.CARTON_QTY = 0;
            eidtDto.IS_ACTIVE = "Y";
            if (string.IsNullOrEmpty(eidtDto.CARTON_NO))
            {
                eidtDto.CARTON_NO = _nextNumberGenService.GenNextNumStr("SHIPPING_PACKING_DETAIL", _whModel);
            }
            var entity = new Model.Models.shipping_packing_detail();
            WmsAutoMapper.Mapper.Map(eidtDto, entity);
            AutoFillModelData(entity);
            _repo.Insert(entity);
            _shippingPackingOrder.TOTAL_PACKING_QTY = _shippingPackingOrder.TOTAL_PACKING_QTY + entity.CARTON_QTY;
            _shippingPackingOrder.TOTAL_CARTON_COUNT = _shippingPackingOrder.TOTAL_CARTON_COUNT + totalCartonCount;
            _unitofWork.Commit();
            return eidtDto.CARTON_NO;
        }
        #endregion

        #endregion


        /// <summary>
        /// Sets the carton that CheckCartonNo, CheckSkuMutex and OneKeyReview use.
        /// </summary>
        public void SetCarton(string cartonNo)
        {
            _cartonNo = cartonNo;
        }

        public void SetWaybillNo(string waybillNo)
        {
            _waybillNo = waybillNo;
        }

        /// <summary>
        /// Replaces the pick rows OneKeyReview reviews. SetOrder clears this, so it must be called
        /// after the list is selected.
        /// </summary>
        public void SetReviewPickData(List<Model.Models.shipping_pick_detail> shippingPickDetailList)
        {
            _canReviewPickDatas = shippingPickDetailList;
        }

        /// <summary>
        /// A non-null dictionary makes OneKeyReview take per-row quantities from it. SetOrder
        /// clears it.
        /// </summary>
        public void SetReviewPickDatalDic(Dictionary<Model.Models.shipping_pick_detail, decimal> shippingPickDetailDic)
        {
            _shippingPickDetailDic = shippingPickDetailDic;
        }

        public void CheckCartonNo()
        {
            if (string.IsNullOrEmpty(_cartonNo))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(Quantum.FrameWorkCore.WebUI.C.R("ReviewService_000009"));
            }
        }

        /// <summary>
        /// Every pick row of `_orderId`, loaded once per selection.
        /// </summary>
        private List<Model.Models.shipping_pick_detail> AllPickDetails
        {
            get
            {
                if (_allPickDatas == null)
                {
                    _allPickDatas = _repo.GetByQuery<Model.Models.shipping_pick_detail>(q => q.SHIPPING_ORDER_ID == _orderId);
                }
                return _allPickDatas;
            }
        }



        /// <summary>
        /// When no list was given, these are the rows with unreviewed picked quantity, that is
        /// PICKED_QTY &gt; REVIEWED_QTY.
        /// </summary>
        private List<Model.Models.shipping_pick_detail> CanReviewPickDatas
        {
            get
            {
                if (_canReviewPickDatas == null)
                {
                    _canReviewPickDatas = AllPickDetails.Where(q => q.PICKED_QTY > q.REVIEWED_QTY).ToList();
                }
                return _canReviewPickDatas;
            }
        }

        /// <summary>
        /// Loaded by `_orderId` and kept until SetOrder clears it; UpdateShippingOrder and
        /// UpdateShippingPacking read and change this same object.
        /// </summary>
        public Model.Models.shipping_order ShippingOrder
        {
            get
            {
                if (_shippingOrder == null)
                {
                    _shippingOrder = _repo.GetByID<Model.Models.shipping_order>(_orderId);
                }
                return _shippingOrder;
            }
        }

        private List<Model.Models.shipping_order_detail> ShippingOrderDetails
        {
            get
            {
                if (_shippingOrderDetails == null)
                {
                    _shippingOrderDetails = _repo.GetByQuery<Model.Models.shipping_order_detail>(q => q.SHIPPING_ORDER_ID == _orderId);
                }
                return _shippingOrderDetails;
            }
        }

        private Outbound.Review.ILoadDataProvide dataProvide;

        public void SetLoadDataProvide(Outbound.Review.ILoadDataProvide dataProvide)
        {
            this.dataProvide = dataProvide;
        }

        /// <summary>
        /// Runs the checks first: the list exists, its mode is not bulk review, a carton is set,
        /// the order's shipping rules pass, and the order is not intercepted. Only then is any row
        /// changed. AddPackingDetail commits the carton and the pick-row changes. The roll-ups
        /// after it are committed by the second commit.
        /// </summary>
        public void OneKeyReview()
        {
            CheckNoExist();
            CheckPackingMode();
            CheckCartonNo();
            CheckShippingRule();
            InterceptOrder();
            var cartonPickDetailLists = new List<DTO.Edit.ShippingPackingDetailListEditDTO>();
            // A caller-given quantity map selects the dictionary path; otherwise every reviewable
            // row is reviewed in full.
            if (_shippingPickDetailDic != null)
            {
                cartonPickDetailLists = GeneratePackingDetails();
            }
            else
            {
                cartonPickDetailLists = GeneratePackingDetailListByPickDetails();
            }
            this.AddPackingDetail(new DTO.Edit.ShippingPackingDetailEditDTO
            {
                SHIPPING_PACKING_ID = _shippingPackingOrder.SHIPPING_PACKING_ID,
                CARTON_NO = _cartonNo,
                SHIPPING_ORDER_ID = _shippingPackingOrder.SHIPPING_ORDER_ID,
                EXTERNAL_ORDER_ID = _shippingPackingOrder.EXTERNAL_ORDER_ID,
                WAYBILL_NO = string.IsNullOrEmpty(_waybillNo) ? _shippingPackingOrder.WAYBILL_NO : _waybillNo,
                CARTON_TYPE = _cartonType,
                CARTON_QTY = cartonPickDetailLists.Sum(s => s.PACKING_QTY).GetValueOrDefault(),
                IS_ACTIVE = "Y",
                CARTON_STATUS = DTO.Enum.CartonStatus.Complete,
                REVIEW_BY = LoginUser.UserID,
                REVIEW_DATE = DateTime.Now,
                packingdetaillist = cartonPickDetailLists,
            });
            // The order is done in this sequence for a reason. The detail totals come from the
            // pick rows updated above, the order totals come from those details, and the list
            // status compares the list total, already raised by AddPackingDetail, with the order
            // quantity.
            UpdateShippingOrderDetails();
            UpdateShippingOrder();
            UpdateShippingPacking();
            _unitofWork.Commit();
        }

        private void CheckShippingRule()
        {
            // Every order line must pass the review-step rule; the first message returned is
            // thrown.
            foreach (var detail in ShippingOrderDetails)
            {
                var rst = _outboundCommonMethod.ShippingRuleCheck(detail, nameof(DTO.Enum.OrderOptionStep.Review), _unity);
                if (!string.IsNullOrEmpty(rst))
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(rst);
                }
            }
        }

        /// <summary>
        /// 生成装箱明细
        /// </summary>
        /// <returns></returns>
        private List<DTO.Edit.ShippingPackingDetailListEditDTO> GeneratePackingDetails()
        {
            // In the dictionary path each line's quantity is the map value. A reviewable row
            // missing from the map makes the indexer throw. Example: picked 10, shipped 0,
            // reviewed 4 with no map gives 6; with a map value of 3 it gives 3.
            var cartonPickDetailLists = CanReviewPickDatas.Select(s => new DTO.Edit.ShippingPackingDetailListEditDTO
            {
                GUID = Guid.NewGuid().ToString("N"),
                SHIPPING_PACKING_ID = _shippingPackingOrder.SHIPPING_PACKING_ID,
                OWNER_ID = s.OWNER_ID,
                SKU_ID = s.SKU_ID,
                SKU_NAME = s.SKU_NAME,
                PACK_ID = s.PACK_ID,
                UOM_ID = s.UOM_ID,
                EA_UOM_ID = s.EA_UOM_ID,
                PACK_QTY = s.PACK_QTY,
                BARCODE = s.SKU_ID,
                PACKING_QTY = _shippingPickDetailDic == null ? (s.PICKED_QTY + s.SHIPPED_QTY) - s.REVIEWED_QTY : _shippingPickDetailDic[s],
            }).ToList();

            // Runs after the lines are built, because the line quantities read the old
            // REVIEWED_QTY. Example: a map value of 3 on reviewed 4 gives 7; with no map, picked
            // 10 and shipped 0 give 10.
            CanReviewPickDatas.ForEach(f =>
            {
                f.REVIEWED_QTY = _shippingPickDetailDic == null ? (f.PICKED_QTY + f.SHIPPED_QTY) : _shippingPickDetailDic[f] + f.REVIEWED_QTY;
                f.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingPickdetailStatus(f.PICK_ID, _unity, f);
                f.REVIEWER = f.UPDATED_BY;
                f.REVIEW_TIME = f.UPDATED_DATE;
                AutoFillModelData(f);
                _repo.Update(f);
            });

            return cartonPickDetailLists;
        }
        /// <summary>
        /// 生成装箱明细
        /// </summary>
        /// <returns></returns>
        private List<DTO.Edit.ShippingPackingDetailListEditDTO> GeneratePackingDetailListByPickDetails()
        {
            // Same as GeneratePackingDetails without the map: each line takes the row's whole
            // outstanding quantity, PICKED_QTY + SHIPPED_QTY - REVIEWED_QTY.
            var cartonPickDetailLists = CanReviewPickDatas.Select(s => new DTO.Edit.ShippingPackingDetailListEditDTO
            {
                GUID = Guid.NewGuid().ToString("N"),
                SHIPPING_PACKING_ID = _shippingPackingOrder.SHIPPING_PACKING_ID,
                OWNER_ID = s.OWNER_ID,
                SKU_ID = s.SKU_ID,
                SKU_NAME = s.SKU_NAME,
                PACK_ID = s.PACK_ID,
                UOM_ID = s.UOM_ID,
                EA_UOM_ID = s.EA_UOM_ID,
                PACK_QTY = s.PACK_QTY,
                BARCODE = s.SKU_ID,
                PACKING_QTY = (s.PICKED_QTY + s.SHIPPED_QTY) - s.REVIEWED_QTY,
            }).ToList();

            CanReviewPickDatas.ForEach(f =>
            {
                // The row is set to fully reviewed, and its status is recomputed from the updated
                // row.
                f.REVIEWED_QTY = (f.PICKED_QTY + f.SHIPPED_QTY);
                f.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingPickdetailStatus(f.PICK_ID, _unity, f);
                f.REVIEWER = f.UPDATED_BY;
                f.REVIEW_TIME = f.UPDATED_DATE;
                AutoFillModelData(f);
                _repo.Update(f);
            });

            return cartonPickDetailLists;
        }

        private void UpdateShippingOrderDetails()
        {
            // Pick rows are grouped by order line; a group whose line is not among the order
            // details makes First throw.
            foreach (var items in AllPickDetails.GroupBy(g => g.ORDER_LINE_ID))
            {
                var detail = ShippingOrderDetails.First(f => f.LINE_ID == items.Key);
                // The line's reviewed quantity is the sum of each pick row's GetDetailReviewedQty,
                // and its status is recomputed after that.
                detail.REVIEWED_QTY = items.Sum(s => s.GetDetailReviewedQty());
                detail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(detail.SHIPPING_ORDER_ID, detail.LINE_ID, _unity, detail, _whModel);
                AutoFillModelData(detail);
                _repo.Update(detail);
            }
        }

        private void UpdateShippingOrder()
        {
            // The order total is the sum of the detail quantities just updated.
            ShippingOrder.TOTAL_REVIEWED_QTY = ShippingOrderDetails.Sum(s => s.REVIEWED_QTY);
            ShippingOrder.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderStatus(ShippingOrder.SHIPPING_ORDER_ID, _unity, ShippingOrderDetails);
            _repo.Update(ShippingOrder);

            var processLists = _repo.GetByQuery<Model.Models.shipping_process_list>(q => q.ORDER_ID == ShippingOrder.SHIPPING_ORDER_ID);
            var processList = processLists.FirstOrDefault(q => q.EXECUTE_OPSTEP_SC == DTO.Enum.OrderOptionStep.Review);
            if (processList != null)
            {
                // Example: ordered 10 and reviewed 4 gives Processing; reviewed 10 or more gives
                // Complete; reviewed 0 gives New with dates cleared. Both null and
                // DateTime.MinValue count as an unset date.
                if (ShippingOrder.TOTAL_REVIEWED_QTY > 0 && ShippingOrder.TOTAL_ORDER_QTY > ShippingOrder.TOTAL_REVIEWED_QTY)
                {
                    processList.PROCESS_STATUS = DTO.Enum.ProcessStatus.Processing;
                    processList.EXECUTE_B_DATE = processList.EXECUTE_B_DATE == null || processList.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : processList.EXECUTE_B_DATE;
                    processList.EXECUTE_E_DATE = null;
                }
                else if (ShippingOrder.TOTAL_ORDER_QTY > 0 && ShippingOrder.TOTAL_ORDER_QTY <= ShippingOrder.TOTAL_REVIEWED_QTY)
                {
                    processList.PROCESS_STATUS = DTO.Enum.ProcessStatus.Complete;
                    processList.EXECUTE_B_DATE = processList.EXECUTE_B_DATE == null || processList.EXECUTE_B_DATE == DateTime.MinValue ? DateTime.Now : processList.EXECUTE_B_DATE;
                    processList.EXECUTE_E_DATE = processList.EXECUTE_E_DATE == null || processList.EXECUTE_E_DATE == DateTime.MinValue ? DateTime.Now : processList.EXECUTE_E_DATE;
                }
                else
                {
                    processList.PROCESS_STATUS = DTO.Enum.ProcessStatus.New;
                    processList.EXECUTE_B_DATE = null;
                    processList.EXECUTE_E_DATE = null;
                }
                AutoFillModelData(processList);
                _repo.Update(processList);
            }

            var process = _repo.Get<Model.Models.shipping_process>(q => q.ORDER_ID == ShippingOrder.SHIPPING_ORDER_ID);
            if (process != null)
            {
                // The flow status is recomputed from the process steps loaded above, with "OT".
                process.ORDER_OPERATION_FLOW = CommonMethod.GetOperationFlowStatus(ShippingOrder.SHIPPING_ORDER_ID, process.ORDER_OPERATION_FLOW, processLists, "OT");
                AutoFillModelData(process);
                _repo.Update(process);
            }
        }

        private void UpdateShippingPacking()
        {
            // Same three-way rule, on list quantity against order quantity. Example: 4 of 10 gives
            // PartReviewed, 10 of 10 gives Reviewed, 0 gives New.
            if (_shippingPackingOrder.TOTAL_PACKING_QTY > 0 && ShippingOrder.TOTAL_ORDER_QTY > _shippingPackingOrder.TOTAL_PACKING_QTY)
            {
                _shippingPackingOrder.PACKING_STATUS_SC = DTO.Enum.OrderStatus.PartReviewed;
            }
            else if (ShippingOrder.TOTAL_ORDER_QTY > 0 && ShippingOrder.TOTAL_ORDER_QTY <= _shippingPackingOrder.TOTAL_PACKING_QTY)
            {
                _shippingPackingOrder.PACKING_STATUS_SC = DTO.Enum.OrderStatus.Reviewed;
            }
            else
            {
                _shippingPackingOrder.PACKING_STATUS_SC = DTO.Enum.OrderStatus.New;
            }
            _repo.Update(_shippingPackingOrder);
        }



        #region 互斥单据校验

        private void CheckSkuMutex()
        {
            // A SKU already in this carton has passed this check before, so it is skipped.
            if (PackingDetailLists.Any(n => n.SKU_ID == _skuId && n.CARTON_NO == _cartonNo))
            {
                return;
            }
            SkuMutexService.InitSku(_shippingPackingOrder.OWNER_ID, _skuId);
            if (SkuMutexService.HasMutexSku)
            {
                // Looks for any SKU of the same owner that is mutually exclusive with the scanned
                // one and already sits in this carton while the carton is in Processing status.
                // The throw names both SKUs.
                var skuId = _repo.GetQueryableByQuery<Model.Models.v_shipping_packing_detail_list>(n => n.CARTON_NO == _cartonNo && n.OWNER_ID == _shippingPackingOrder.OWNER_ID && n.CARTON_STATUS == DTO.Enum.CartonStatus.Processing)
                    .Where(batchIds => n => batchIds.Contains(n.SKU_ID), SkuMutexService.MutexSkuIds)
                    .Select(n => n.SKU_ID).FirstOrDefault();

                if (skuId != null)
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("Outbound_001093"), _skuId, skuId));
                }
            }
        }

        #endregion

        /// <summary>
        /// Sets the carton type that OneKeyReview writes onto the carton it creates.
        /// </summary>
        public void SetCartonType(string cartonType)
        {
            _cartonType = cartonType;
        }
    }
}
