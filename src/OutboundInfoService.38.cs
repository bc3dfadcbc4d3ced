/*
 * Picks allocated stock for a set of shipping orders and reports each outcome as a SyncResult row
 * marked "Y" or "N" instead of throwing. AutoPick first screens the requested orders: cancelled or
 * closed orders and orders rejected by the status check each get a failure row. The surviving ids
 * are picked on one of two paths: per-SKU work items run through a limited set of threads, or the
 * batched, sequential Pick method. After picking, AutoPick updates order status, starts equipment
 * picking and commits its unit of work, then builds waybill numbers and sends pick messages. Pick
 * works through sorted order ids in batches, each in its own child container, and gives every pick
 * line its own transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Protocol;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.xLiff;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.BaseClass.Service;

using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.WaveManage;
using SCM.WMS7.DTO.VAS;
using SCM.WMS7.DTO.Inventory;
using SCM.WMS7.DTO.SystemSetting;

using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Extended.Models;

using SCM.Contract.Cloud.DTO.RQ;
using SCM.Contract.Cloud.DTO.RS;

using SCM.RoleManage.DTO;
using SCM.Contract.RoleManage;
using SCM.Contract.Log;

using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Database.Pagination;
using SCM.WMS7.Service.BaseData;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.VASOrder;
using SCM.WMS7.Service.VASOrder.Implement;
using SCM.WMS7.Service.WaveManage;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Inventory.InventoryAdjustment;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.SystemSetting;
using SCM.WMS7.Service.Container;
using SCM.WMS7.Service.CognitiveEquipment;
using SCM.WMS7.Service.CognitiveEquipment.DTO;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 自动捡货
        /// </summary>
        /// <param name="shippingOrders"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> AutoPick(OrderDetailActionRequest shippingOrders, WHConfigQueryDTO wh = null)
        {
            // Both successes and failures go into this list, so callers have to read IS_OK on each
            // row rather than rely on exceptions.
            List<SyncResult> syncResults = new List<SyncResult>();

            #region 一段批量处理订单,效率会高一些

            List<string> orderIds = shippingOrders.Orders.Select(n => n.OrderId).ToList();
            // Labels failures that apply to the whole request; for orders "A" and "B" it becomes
            // "A,B".
            string dataId = string.Join(",", orderIds);

            // wh is passed by ref, so this call can change the configuration that later steps such
            // as Pick, UpdateOrderStatus and PickBuildWayBillNO receive.
            var container = UnityTool.GetUnityContainer(ref wh);
            var shippOrderRepository = container.Resolve<CrudRepository<shipping_order>>();
            var shippOrderDetailRepository = container.Resolve<CrudRepository<shipping_order_detail>>();
            var pickDetailRepository = container.Resolve<CrudRepository<shipping_pick_detail>>();
            var tradePartnerRepository = container.Resolve<CrudRepository<shipping_trade_partner>>();
            var outboundCommonMethod = container.Resolve<OutboundCommonMethod>();

            // This unit of work belongs to the outer container and is committed once, after the
            // status update and the equipment pick.
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = container.Resolve<OutboundFunction>();

            try
            {
                var validOrderIds = new List<string>();

                // Requested ids that match no stored order get no row of their own; they only
                // appear inside dataId if a request-wide error occurs.
                var orderList = shippOrderRepository.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true);
                foreach (var shippingOrder in orderList)
                {
                    if (shippingOrder.ORDER_STATUS_SC == CommonStatus.Cancelled
                        || shippingOrder.ORDER_STATUS_SC == CommonStatus.Closed)
                    {
                        syncResults.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = R("OutboundInfoService_000150")
                        });
                        continue;
                    }
                    try
                    {
                        // The status check signals rejection by throwing, and the exception
                        // message becomes that order's error row.
                        outboundFunction.CheckShippingOrderStatus(container,
                            shippingOrder.SHIPPING_ORDER_ID,
                            SCM.WMS7.DTO.Enum.OrderOptionStep.Pick,
                            false, false, null, true, null, null, true);
                    }
                    catch (Exception ex)
                    {
                        syncResults.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        continue;
                    }

                    // Only ids added here go on to picking, status update, equipment pick, waybill
                    // building and messaging.
                    validOrderIds.Add(shippingOrder.SHIPPING_ORDER_ID);
                }

                var shippingPickDetails = new List<shipping_pick_detail>();
                if (CommonMethod.IsEnableThread())
                {
                    // lineIds is a lazy query, so Min and Max each enumerate it; with no line ids
                    // at all, Min throws and the outer catch reports the failure against dataId.
                    var lineIds = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct();
                    var minLineId = lineIds.Min();
                    var maxLineId = lineIds.Max();
                    foreach (var roughPickDetail in pickDetailRepository
                        .GetByQuery(q => validOrderIds.Contains(q.SHIPPING_ORDER_ID)
                            && q.ALLOCATED_QTY > 0 && q.ORDER_LINE_ID >= minLineId && q.ORDER_LINE_ID <= maxLineId, true)
                        .GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        // First takes the first request entry with this order id, so if an order
                        // id repeats in the request, only that entry's LineIds apply.
                        var order = shippingOrders.Orders.First(n => n.OrderId == roughPickDetail.Key);
                        // The range query can return lines that belong to other orders' requests,
                        // so each order keeps only its own requested line ids.
                        shippingPickDetails.AddRange(
                            roughPickDetail.Where(n =>
                                n.ORDER_LINE_ID.HasValue && order.LineIds.Contains(n.ORDER_LINE_ID.Value)));
                    }

                    // Work is split by SKU, and all pick rows for one SKU form a single work item.
                    var skus = shippingPickDetails.Select(s => s.SKU_ID).Distinct().ToList();
                    List<SaveDelegate> SaveDelegateList = new List<SaveDelegate>();
                    List<object> orderParams = new List<object>();
                    List<IAsyncResult> asyncResults = new List<IAsyncResult>();
                    foreach (var item in skus)
                    {
                        // The sort key is a string, so ordering is lexical: for order A, "A9"
                        // ranks above "A10" in descending order.
                        var skuPickDetail = shippingPickDetails.Where(w => w.SKU_ID == item)
                            .OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                        SaveDelegate SaveDelegateHandler = new SaveDelegate(SavePickInfo);
                        // Each entry is one SKU's list of pick rows; ThreadExecLimit spreads these
                        // lists across the threads it starts.
                        orderParams.Add(skuPickDetail);
                        SaveDelegateList.Add(SaveDelegateHandler);
                    }

                    //开启指定个数的线程执行，并获取返回结果
                    syncResults.AddRange(MultiTaskFactory.GetResult<object, SyncResult>(
                      CommonMethod.ThreadExecLimit<shipping_pick_detail>(orderParams),
                      (item, index) =>
                      {
                          // Each work item reads the login user and session id from UserContext
                          // inside the lambda and passes them to SavePickInfo.
                          return SavePickInfo(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                      }));

                }
                else
                {
                    // The sequential path passes the full distinct line id list; Pick applies it
                    // across all of the orders.
                    var lineIds = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct().ToList();
                    syncResults.AddRange(Pick(validOrderIds, lineIds, wh));
                }

                // An empty list means no order was rejected and no pick row produced a result, for
                // example when none of the requested lines had allocated stock. The method returns
                // before the status update and commit.
                if (syncResults.Count == 0)
                {
                    syncResults.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = dataId,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = R("OutboundInfoService_000151")
                    });
                    return syncResults;
                }

                string strorderid = string.Join(",", validOrderIds);
                // UpdateOrderStatus also receives the pick results. A non-empty return string is
                // added as a failure row, but processing still goes on to the equipment pick and
                // commit.
                string err1 = outboundFunction.UpdateOrderStatus(strorderid, SCM.WMS7.DTO.Enum.OrderOptionStep.Pick, false
                    , syncResults, wh, null, null);
                if (!string.IsNullOrEmpty(err1))
                {
                    syncResults.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = dataId,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = $"{R("VAS_000273")},{R("VAS_000274")}:{err1}"
                    });
                }

                outboundFunction.ExecuteEquipmentPick(string.Join(",", validOrderIds), wh, 0);

                // Only this container's pending work is committed here; the sequential Pick path
                // has already committed each line in its own child container.
                unitOfWork.Commit(true);


                // Waybill numbers are built only for the valid order ids.
                PickBuildWayBillNO(validOrderIds, wh);

                ///发送消息,下游根据消息触发下发给WCS
                var login_user = UserContext.GetLoginUser();
                string sessionid = UserContext.GetUserSessionID();
                // The waybill and message steps run after the commit, so an exception here only
                // adds an outer failure row, and the committed picks stay in place.
                ShippingPickSendMessage(orderList, validOrderIds, wh, login_user, sessionid);
            }
            catch (Exception ex)
            {
                // Every exception that escapes the steps above becomes a single row keyed by the
                // joined request ids.
                syncResults.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = dataId,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = $"{R("VAS_000274")}:{ex.Message}"
                });
            }

            return syncResults;

            #endregion
        }


        /// <summary>
        /// Returns one row per processed pick line, plus one row for each batch that fails as a
        /// whole.
        /// </summary>
        private List<SyncResult> Pick(List<string> shippingOrderIds, List<decimal> lineIds, WHConfigQueryDTO wh)
        {
            //分配结果 成功/失败行
            List<SyncResult> syncResults = new List<SyncResult>();
            // The ids are sorted before they are split into batches of 100, so the same input
            // always forms the same batches.
            var processor = new BatchProcess<string>(shippingOrderIds.OrderBy(n => n).ToArray(), 100);

            // The user and session are read once, and that same user id is passed to
            // ExecutePickInfo for every line in every batch.
            var login_user = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var databaseType = wh.WH_DATABASE_TYPE;

            while (!processor.IsProcessEnd)
            {
                List<string> subShippingOrderIds = processor.GetProcessData();
                // Each batch gets a fresh child container and unit of work, which are disposed
                // when the batch ends, so one batch's state doesn't carry into the next.
                using (var childScope = UnityTool.GetCreateChildContainer(wh))
                {

                    var childContainer = childScope.WorkContext as IWmsWorkContext;
                    var unitOfWork = childContainer.Resolve<UnitOfWork<scmwmsContext>>();
                    var cacheOwnerInfo = childContainer.Resolve<CacheOwnerInfo>();
                    var dataPrepare = new Common.DataPrepare.OutboundDataPrepare(childContainer);
                    var outboundFunction = childContainer.Resolve<OutboundFunction>();
                    try
                    {
                        //记录出库数据
                        var shippingOrders = new List<shipping_order>();
                        var shippingOrderDetails = new List<shipping_order_detail>();
                        var shippingPickDetails = new List<shipping_pick_detail>();
                        var shippingProcesss = new List<shipping_process>();
                        var shippingProcesssList = new List<shipping_process_list>();
                        var shippingTradePartners = new List<shipping_trade_partner>();
                        var shippingTransports = new List<shipping_transport>();
                        var shippingUdfs = new List<shipping_udf>();

                        // Init fills the empty lists passed to it, and lineIds is handed along
                        // with the batch's order ids.
                        dataPrepare.Init(subShippingOrderIds, shippingOrders, shippingProcesss,
                            shippingProcesssList, shippingTradePartners, shippingTransports, shippingUdfs, shippingPickDetails,
                            null,
                            null, null, null, shippingOrderDetails, lineIds);

                        // Only lines with a positive allocated quantity are kept, grouped by
                        // order; an order whose lines have 5 and 0 allocated keeps just the first
                        // line.
                        var shippingPickDetailDictionary = shippingPickDetails
                            .Distinct().Where(q => q.ALLOCATED_QTY > 0).GroupBy(n => n.SHIPPING_ORDER_ID)
                            .ToDictionary(n => n.Key, n => n.ToArray());


                        // Orders are grouped by SKU_OWNER_ID, and OWNER_ID is used where that is
                        // null, so SKU caching happens once per effective owner.
                        foreach (var groupShippingOrder in shippingOrders.GroupBy(n => n.SKU_OWNER_ID ?? n.OWNER_ID))
                        {
                            var ownerId = groupShippingOrder.Key;
                            var ownershippingOrders = groupShippingOrder.ToArray();
                            // The details count is only a starting capacity; the list grows as
                            // needed.
                            var skuIds = new List<string>(shippingOrderDetails.Count);
                            foreach (var ownershippingOrder in ownershippingOrders)
                            {
                                if (shippingPickDetailDictionary.ContainsKey(ownershippingOrder.SHIPPING_ORDER_ID))
                                {
                                    skuIds.AddRange(shippingPickDetailDictionary[ownershippingOrder.SHIPPING_ORDER_ID]
                                        .Select(n => n.SKU_ID).Distinct());
                                }
                            }
                            // All SKUs that this owner's orders will pick are cached in one call
                            // before any of its lines is processed.
                            cacheOwnerInfo.CacheOutboundSkuInfos(ownerId, skuIds.Distinct().ToArray());

                            foreach (var shippingOrder in ownershippingOrders)
                            {
                                if (!shippingPickDetailDictionary.ContainsKey(shippingOrder.SHIPPING_ORDER_ID))
                                {
                                    // Orders with no allocated lines are skipped silently and
                                    // produce no result row.
                                    continue;
                                }

                                foreach (var shippingPickDetail in shippingPickDetailDictionary[shippingOrder.SHIPPING_ORDER_ID])
                                {
                                    var dicLogBusinessList = new Dictionary<string, List<string>>();

                                    string dataKey = shippingPickDetail.SHIPPING_ORDER_ID + "-" + shippingPickDetail.ORDER_LINE_ID;
                                    // Each line runs in its own database transaction, so a failure
                                    // rolls back only that line and earlier lines stay committed.
                                    using (var transaction = unitOfWork.DataContext.Database.BeginTransaction())
                                    {
                                        try
                                        {
                                            outboundFunction.ExecutePickInfo(childContainer, unitOfWork, shippingPickDetail, login_user.UserID);
                                            // Pending changes are saved through the unit of work
                                            // first; transaction.Commit then makes them permanent.
                                            unitOfWork.Commit(true);
                                            transaction.Commit();
                                            syncResults.Add(new SyncResult { WH_ID = shippingPickDetail.WH_ID, DATA_ID = shippingPickDetail.SHIPPING_ORDER_ID, DATA_LINE_ID = shippingPickDetail.ORDER_LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                                        }
                                        catch (Exception ex)
                                        {
                                            transaction.Rollback();
                                            // The error text is built from a localized template,
                                            // filled with the order id, the line id and the
                                            // exception message.
                                            syncResults.Add(new SyncResult { WH_ID = shippingPickDetail.WH_ID, DATA_ID = shippingPickDetail.SHIPPING_ORDER_ID, DATA_LINE_ID = shippingPickDetail.ORDER_LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = string.Format(R("OutboundInfoService_000149"), shippingPickDetail.SHIPPING_ORDER_ID, shippingPickDetail.ORDER_LINE_ID.ToString(), ex.Message) });
                                            Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                                        }
                                    }


                                    // Business logging runs as a background task, so the next line
                                    // doesn't wait for it.
                                    MultiTaskFactory.RunTask(() =>
                                    {
                                        CommonMethod.LogBusiness(dicLogBusinessList, UserContext.GetLoginUser(), UserContext.GetUserSessionID());
                                    });
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A batch-level exception produces one row for all of the batch's ids.
                        // Lines the batch has already committed stay committed, and the loop
                        // continues with the next batch.
                        syncResults.Add(new SyncResult { WH_ID = "", DATA_ID = subShippingOrderIds.Plain(), DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                        Quantum.FrameWorkCore.Log.LogEx.LogInfo(string.Format("拣货错误：{0}，{1}", subShippingOrderIds.Plain(), ex.Message));
                        Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                        //继续
                        continue;
                    }
                }
            }
            // Results come back in processing order: by batch, then by owner group, order and
            // line.
            return syncResults;

        }
    }
}
