/*
 * Cancels picking for a batch of shipping orders and reports every outcome as SyncResult rows
 * instead of throwing. Each order is status-checked first, and only orders that pass go on. The
 * picked rows for the requested lines of those orders are gathered, optionally narrowed to one
 * receipt's distributed lines, and grouped by SKU. Each SKU group is saved through SaveCancelPick.
 * Afterwards the order status is updated, the equipment pick step runs and a cancel message is
 * sent for the orders that passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using System.Transactions;
using System.Data;
using Dapper;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Common.Models.Common;
using SCM.WMS7.DTO.Enum;
using SCM.RoleManage.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Request;
using Newtonsoft.Json;
using SCM.Contract.Common.CommonModels;
using SCM.Contract.Common.IRepository.ICommon;
using SCM.WMS7.Common;
using SCM.RoleManage.DTO.Query;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.Service.Tools;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.Framework;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        #region 销售出库

        /// <summary>
        /// 出库单-取消拣货
        /// </summary>
        public List<SyncResult> CancelPick(OrderDetailActionRequest shippingOrders, bool isCancelDistributed = false
            , OrderDetailAction receiptDetail = null, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var resultList = new List<SyncResult>();
            // wh is passed by reference, so this call may fill or replace it before it is handed
            // to every later call.
            IWmsWorkContext sc = SCM.WMS7.Service.Tools.UnityTool.GetUnityContainer(ref wh);
            var shippingOrderRepository = sc.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRepository = sc.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingPickDetailRepository = sc.Resolve<CrudRepository<shipping_pick_detail>>();
            var commonMethod = sc.Resolve<OutboundCommonMethod>();
            var unitOfWork = sc.Resolve<UnitOfWork<scmwmsContext>>();
            var outboundFunction = sc.Resolve<OutboundFunction>();
            var orderIds = shippingOrders.Orders.Select(n => n.OrderId).ToList();

            // This comma-joined list is the DATA_ID for failures that concern the whole batch
            // rather than one order.
            string orderIdsCon = string.Join(",", orderIds);
            try
            {
                List<string> validOrderIds = new List<string>();
                //检查状态
                foreach (shipping_order order in shippingOrderRepository.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID)))
                {
                    // Cancelled or closed orders get a failure row and are left out of
                    // validOrderIds, so no pick rows are read for them.
                    if (order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        resultList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = order.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000158")
                        });
                        continue;
                    }
                    // Any exception from the status check becomes that order's error row, and the
                    // order is skipped.
                    try
                    {
                        //取消拣货
                        outboundFunction.CheckShippingOrderStatus(sc, order.SHIPPING_ORDER_ID, OrderOptionStep.Pick, true, true, null, true, null, null , true);
                    }
                    catch (Exception ex)
                    {
                        resultList.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = order.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        continue;
                    }
                    // Requested IDs that match no stored order produce no result row at all.
                    validOrderIds.Add(order.SHIPPING_ORDER_ID);
                }

                if (validOrderIds.Count > 0)
                {
                    List<shipping_pick_detail> totalShippingPickDetails = new List<shipping_pick_detail>();
                    // If the request carries no line IDs at all, Min throws and the outer catch
                    // reports it as a batch failure.
                    var allLineIds = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct();
                    decimal minLineId = allLineIds.Min();
                    decimal maxLineId = allLineIds.Max();

                    //遍历取消
                    foreach (var roughPickDetail in shippingPickDetailRepository.GetByQuery(
                        q => validOrderIds.Contains(q.SHIPPING_ORDER_ID)
                        && q.PICKED_QTY > 0
                        && q.ORDER_LINE_ID >= minLineId
                        && q.ORDER_LINE_ID <= maxLineId
                        ).GroupBy(n => n.SHIPPING_ORDER_ID))
                    {
                        // Each group key comes from validOrderIds, so a match always exists. If an
                        // order ID is repeated in the request, only the first entry's LineIds are
                        // used.
                        var order = shippingOrders.Orders.First(n => n.OrderId == roughPickDetail.Key);
                        totalShippingPickDetails.AddRange(roughPickDetail.Where(n => n.ORDER_LINE_ID.HasValue && order.LineIds.Contains(n.ORDER_LINE_ID.Value)));

                    }

                    // Keeps only the rows tied to the given receipt: PICK_UDF3 must equal its
                    // OrderId, and PICK_UDF4, converted to decimal, must be one of its LineIds.
                    if (isCancelDistributed && receiptDetail != null)
                    {
                        totalShippingPickDetails = totalShippingPickDetails.Where(n => n.PICK_UDF3 == receiptDetail.OrderId && receiptDetail.LineIds.Contains(Convert.ToDecimal(n.PICK_UDF4))).ToList();
                    }

                    //总取消记录中的SKU集合
                    List<string> skus = totalShippingPickDetails.Select(s => s.SKU_ID).Distinct().ToList();

                    var saveList = new List<SaveDelegate>();
                    List<object> paramList = new List<object>();
                    List<IAsyncResult> resultArr = new List<IAsyncResult>();
                    //按SKU分组归集
                    foreach (var item in skus)
                    {
                        // The sort key is the string concatenation of order ID and line ID, so the
                        // order is textual. For example, "A2" sorts before "A10" in descending
                        // order.
                        var currCancelDetail = totalShippingPickDetails.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID).ToList();
                        SaveDelegate delegateMethod = SaveCancelPick;
                        // paramList holds one list of pick rows per distinct SKU, and only
                        // paramList is handed on for execution.
                        paramList.Add(currCancelDetail);
                        saveList.Add(delegateMethod);
                    }
                    resultList.AddRange(MultiTaskFactory.GetResult(SCM.WMS7.Service.Common.CommonMethod.ThreadExecLimit<shipping_pick_detail>
                        (paramList, true, 0), (item, index) =>
                    {
                        // Each SKU's rows are saved separately, with the current user and session,
                        // and every returned result is added to resultList.
                        return SaveCancelPick(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    }, null));
                }

                // An empty list here means no order was rejected and no pick rows were processed.
                // In that case one batch failure is returned, and the status update is never
                // reached.
                if (resultList.Count == 0)
                {
                    //添加返回值到结果集
                    resultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = orderIdsCon,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000159")
                    });
                    return resultList;
                }

                // A non-empty return string is reported as a batch failure, but the steps after it
                // still run.
                string uof = outboundFunction.UpdateOrderStatus(string.Join(",", validOrderIds), OrderOptionStep.Pick, true, resultList, wh);
                if (!string.IsNullOrEmpty(uof))
                {
                    resultList.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = orderIdsCon,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + uof
                    });
                }
                // This runs with the joined IDs of the orders that passed, which is an empty
                // string when every order was rejected.
                outboundFunction.ExecuteEquipmentPick(string.Join(",", validOrderIds), wh);
                var _loginuser = UserContext.GetLoginUser();
                var _SessionId = UserContext.GetUserSessionID();

                ShippingCancelPickSendMessage(validOrderIds, wh, _loginuser, _SessionId);
            }
            catch (Exception Exp)
            {
                // Rows already gathered stay in the list, and the exception message is added as
                // one more batch-level failure.
                resultList.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = orderIdsCon,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + Exp.Message
                });
            }

            return resultList;
        }
        #endregion

    }
}
