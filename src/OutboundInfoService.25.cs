/*
 * Cancels stock allocation on outbound shipping orders, either for chosen lines of several orders
 * or for chosen pick records of one order. Both public methods resolve repositories and helpers
 * from a warehouse work context, collect the allocated pick details, split them by SKU and pass
 * each SKU's list to SaveCancelAllocate through a concurrency-limited runner, gathering SyncResult
 * rows. UpdateOrderStatus then recomputes order status from those same results. Exceptions thrown
 * inside the main try block become IS_OK "N" rows rather than escaping. The single-order path also
 * logs the operation and, when any group succeeded, starts a task that calls BatchDeleteAll and
 * sends the release of the cancelled picks to warehouse control.
 */
using Quantum.Framework;
using Quantum.Framework.Data;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ConvertValue;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ReturnMessage;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.WMS7.DTOViewModel.SetUp;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Batch;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.MCP;
using SCM.WMS7.Service.MPM.Services;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Setup.Services;
using SCM.WMS7.Service.VAS.Services;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using SCM.WMS7.Service.Common.Processor;
using Microsoft.AspNetCore.Mvc;
using SCM.WMS7.DTO.Setup;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.Utility;
using SCM.WMS7.Service.StockTakes.Service;
using AutoMapper;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="shippingOrders"></param>
        /// <returns></returns>
        public List<SyncResult> CancelAllocate(OrderDetailActionRequest shippingOrders, WHConfigQueryDTO wh = null)
        {
            // wh is passed by ref, so this call may replace it; whatever it holds afterwards is
            // the value later handed to SaveCancelAllocate and UpdateOrderStatus.
            IWmsWorkContext scope = UnityTool.GetUnityContainer(ref wh);
            List<string> orderIds = shippingOrders.Orders.Select(n => n.OrderId).ToList();
            // The joined id list is the DATA_ID of every whole-request failure row below, so those
            // rows name all requested orders at once.
            string shippingOrderIds = string.Join(",", orderIds);
            CrudRepository<shipping_order> shippingOrderRepository = scope.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_pick_detail> shippingPickDetailRepository = scope.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_order_detail> shippingOrderDetailRepository = scope.Resolve<CrudRepository<shipping_order_detail>>();
            OutboundCommonMethod outboundCommonMethod = scope.Resolve<OutboundCommonMethod>();
            UnitOfWork<scmwmsContext> uow = scope.Resolve<UnitOfWork<scmwmsContext>>();

            OutboundFunction outboundFunction = scope.Resolve<OutboundFunction>();

            List<SyncResult> result = new List<SyncResult>();

            try
            {
                List<string> validOrderIds = new List<string>();
                // Only orders that exist are visited; a requested id with no shipping_order row
                // gets no result row of its own here.
                foreach (shipping_order hod in shippingOrderRepository.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true))
                {
                    // Cancelled or closed orders are reported as failed and skipped, so they never
                    // reach the status check or the pick query.
                    if (OrderStatus.Cancelled.Equals(hod.ORDER_STATUS_SC) ||
                        OrderStatus.Closed.Equals(hod.ORDER_STATUS_SC))
                    {
                        result.Add(new SyncResult { WH_ID = "", DATA_ID = hod.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000142") });
                        continue;
                    }
                    try
                    {
                        // A failed check throws; the message becomes this order's failure row and
                        // the remaining orders still go on.
                        outboundFunction.CheckShippingOrderStatus(scope, hod.SHIPPING_ORDER_ID, OrderOptionStep.Allocate);  //判断限制条件是否满足，明细行汇总
                    }
                    catch (Exception e)
                    {
                        result.Add(new SyncResult { WH_ID = "", DATA_ID = hod.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = e.Message });
                        continue;
                    }
                    validOrderIds.Add(hod.SHIPPING_ORDER_ID);
                }
                if (validOrderIds.Count > 0)
                {
                    List<shipping_pick_detail> roughPickDetails = new List<shipping_pick_detail>();
                    var listLineId = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct();
                    // Enumerable.Min and Max throw on an empty sequence, so a request whose orders
                    // carry no line ids ends in the outer catch as a single failure row.
                    var minLineId = listLineId.Min();
                    var maxLineId = listLineId.Max();
                    var roughPickDetailGroups = shippingPickDetailRepository.GetByQuery(q => validOrderIds.Contains(q.SHIPPING_ORDER_ID) &&
                        q.ALLOCATED_QTY > 0 && q.ORDER_LINE_ID >= minLineId && q.ORDER_LINE_ID <= maxLineId, false).GroupBy(n => n.SHIPPING_ORDER_ID);

                    foreach (var roughPickDetail in roughPickDetailGroups)
                    {
                        // Each group key is a valid order id taken from the request, so First
                        // finds a match; if the request repeats an order id, only the first
                        // entry's LineIds are used.
                        var order = shippingOrders.Orders.First(n => n.OrderId == roughPickDetail.Key);
                        roughPickDetails.AddRange(roughPickDetail.Where(n => n.ORDER_LINE_ID != null && order.LineIds.Contains(n.ORDER_LINE_ID.Value)));
                    }
                    List<string> grSkuIds = roughPickDetails.Select(s => s.SKU_ID).Distinct().ToList();
                    var listSaveDelegate = new List<SaveDelegate>();  //款项
                    var threadData = new List<object>();
                    foreach (var item in grSkuIds)
                    {
                        List<shipping_pick_detail> dataPD = roughPickDetails.Where(w => w.SKU_ID == item)
                                .OrderBy(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();

                        SaveDelegate del = new SaveDelegate(SaveCancelAllocate);
                        threadData.Add(dataPD);
                        listSaveDelegate.Add(del);
                    }
                    // Runs SaveCancelAllocate once per SKU group with limited concurrency. The
                    // per-group results are appended to result.
                    result.AddRange(MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<shipping_pick_detail>(threadData, true), (item, index) =>
                    {
                        // The login user and session id are read inside the callback and passed
                        // with wh to each SaveCancelAllocate call.
                        return SaveCancelAllocate(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    }));
                }

                // An empty result means no order was found and no pick detail was processed; the
                // method returns here and skips the status recalculation.
                if (result.Count == 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrderIds, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000145") });
                    return result;
                }
                //重新计算订单明细是否为完全分配
                string strMsg = outboundFunction.UpdateOrderStatus(string.Join(",", validOrderIds), OrderOptionStep.Allocate, false, result, wh);
                if (!string.IsNullOrEmpty(strMsg))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrderIds, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + strMsg });
                }
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingOrderIds, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }

            return result;
        }

        public List<SyncResult> DetailCancelAllocate(string shippingorderid, string pickids, WHConfigQueryDTO wh = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            IWmsWorkContext scope = UnityTool.GetUnityContainer(ref wh);
            // Empty entries are dropped, so "P1,,P2," yields two keys; an empty pickids string
            // leaves the list empty and the query matches nothing.
            List<string> listKey = pickids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            CrudRepository<shipping_order> shippingOrderRepository = scope.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<shipping_pick_detail> shippingPickDetailRepository = scope.Resolve<CrudRepository<shipping_pick_detail>>();
            CrudRepository<shipping_order_detail> shippingOrderDetailRepository = scope.Resolve<CrudRepository<shipping_order_detail>>();
            OutboundCommonMethod outboundCommonMethod = scope.Resolve<OutboundCommonMethod>();
            UnitOfWork<scmwmsContext> uow = scope.Resolve<UnitOfWork<scmwmsContext>>();

            OutboundFunction outboundFunction = scope.Resolve<OutboundFunction>();

            try
            {
                // A failing check throws straight to the outer catch, so nothing is cancelled and
                // the result holds only that error row.
                outboundFunction.CheckShippingOrderStatus(scope, shippingorderid, OrderOptionStep.Allocate);  //判断限制条件是否满足，明细行汇总
                // Pick details are chosen by PICK_ID and a positive ALLOCATED_QTY alone;
                // shippingorderid is used for the check, the background task, the log and the
                // status update.
                List<shipping_pick_detail> roughPickDetailGroups = shippingPickDetailRepository.GetByQuery(q => listKey.Contains(q.PICK_ID) &&
                        q.ALLOCATED_QTY > 0
                    , false);
                List<string> grSkuIds = roughPickDetailGroups.Select(s => s.SKU_ID).Distinct().ToList();  //先款项分行
                var listSaveDelegate = new List<SaveDelegate>();
                var threadData = new List<object>();
                foreach (var item in grSkuIds)
                {
                    List<shipping_pick_detail> dataPD = roughPickDetailGroups.Where(w => w.SKU_ID == item)
                            .OrderBy(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();

                    SaveDelegate del = new SaveDelegate(SaveCancelAllocate);
                    threadData.Add(dataPD);
                    listSaveDelegate.Add(del);
                }

                // Unlike CancelAllocate, the runner's output replaces result instead of being
                // appended to it.
                result = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<shipping_pick_detail>(threadData, true), (item, index) =>
                {
                    return SaveCancelAllocate(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                });

                if (result.Any(x => x.IS_OK == "Y"))
                {
                    // The background work needs at least one "Y" row; GetSuccessPickDetails
                    // narrows the queried picks by the results before they are sent.
                    var successPickDetails = GetSuccessPickDetails(roughPickDetailGroups, result);

                    // RunAsync is not awaited, so the table cleanup and the release message run on
                    // their own scope while this method goes on to log and update status.
                    new TaskContextWithWh(scope).RunAsync(async scope =>
                    {
                        BatchDeleteAll(scope.Resolve<ICreateTableService>(), new List<string> { shippingorderid });

                        var handel3 = await scope.Resolve<IWarehouseControlService>().SendCancelAllocateReleaseAsync(shippingorderid, successPickDetails);
                    });
                }

                // Here an empty result only gains a failure row; logging and status recalculation
                // still follow.
                if (result.Count == 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000145") });
                }

                // The logged text lists the line ids of every queried pick detail, whether or not
                // its SKU group succeeded.
                var orderlines = roughPickDetailGroups.Select(x => x.ORDER_LINE_ID);

                ShippingOrderOperationNew(shippingorderid, "OutboundInfoService_000140",
                    $"{string.Join(",", orderlines.ToArray())}{C.R("OutboundInfoService_000146")}",
                    C.R("VAS_001310") + C.R("OutboundInfoService_000146"),
                    "SHIPPING_ORDER");

                //重新计算订单明细是否为完全分配
                string strMsg = outboundFunction.UpdateOrderStatus(shippingorderid, OrderOptionStep.Allocate, false, result, wh);
                if (!string.IsNullOrEmpty(strMsg))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + strMsg });
                }
            }
            catch (Exception ex)
            {
                result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }
            return result;
        }

        /// <summary>
        /// Drops what is kept for the given shipping orders through ICreateTableService, after their allocation is
        /// cancelled. The tree keeps nothing there: the interface declares no member, no class implements it and no
        /// table is made per order, so there is nothing to drop; the release to warehouse control that follows in the
        /// same task goes on.
        /// </summary>
        private void BatchDeleteAll(ICreateTableService createTableService, List<string> shippingOrderIds)
        {
        }
    }
}
