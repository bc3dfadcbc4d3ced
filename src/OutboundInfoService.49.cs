using SCM.WMS7.DTO;
#region

using Autofac;
using FunctionStatusProxyService;
using Microsoft.Extensions.Hosting;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using static SCM.WMS7.Service.Common.CommonMethod;
using static SCM.WMS7.Service.Common.Constant;
using static SCM.WMS7.Service.Tools.LockHelper;
#endregion

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
#if CANNOT_COMPILE // nothing calls it; the ShippingExceptionContext it builds is written nowhere
        public List<SyncResult> CancelShipping(OrderDetailActionRequest shippingOrders, SCM.RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            var result = new List<SyncResult>();
            var container = UnityTool.GetUnityContainer(ref wh);
            var soRep = container.Resolve<CrudRepository<shipping_order>>();
            var sintRep = container.Resolve<CrudRepository<shipping_intransit>>();
            var somRep = container.Resolve<CrudRepository<shipping_order_detail>>();
            var sohRep = container.Resolve<CrudRepository<shipping_detail_history>>();
            var commonMethod = container.Resolve<OutboundCommonMethod>();
            var unitOfWork = container.Resolve<UnitOfWork<scmwmsContext>>();
            var so = container.Resolve<OutboundFunction>();

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            var orderIds = shippingOrders.Orders.Select(n => n.OrderId).ToList();
            var ordrIdStrings = String.Join(",", orderIds);
            try
            {
                //取消发货的单已经完成调度的单全部返回提示信息，剩下的可以继续操作，
                var inTransitOrderIds = sintRep.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true).ToList().Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                foreach (var inTransitOrderId in inTransitOrderIds)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = inTransitOrderId, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = string.Format("{0}," + C.R("OutboundInfoService_000180"), inTransitOrderId) });
                    orderIds.Remove(inTransitOrderId);
                }
                var validOrderIds = new List<string>();
                var skippedResults = new List<SyncResult>();
                if (orderIds.Count > 0)
                {
                    //提高速率，改成根据一个订单一把锁去锁，又不会影响业务规则。
                    using (var qlm = QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing",
                        null, null, QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        var cacheManager = container.Resolve<CacheManagerEx>();

                        //预先可以取消订单的找到；
                        var validToCancelShippingOrders = soRep.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true);

                        foreach (var orderId in orderIds)
                        {
                            SendBeginEventLog(container, orderId, C.R("WMS订单取消发货"), null);

                            // The description is cached under the order id for the lock's expiry
                            // time, so other processes can see which operation holds this order's
                            // lock.
                            cacheManager.Set(new[] { "ShippingOrderProcessingDescr", orderId }, "CancelShipping", qlm.ExpireSecondTime);

                            // Each order gets its own lock key with NoWait. If another operation
                            // already holds the order, Lock() throws, and the catch below reports
                            // only that order as failed.
                            qlm.Init(orderId, null, QuantumLockManagerProxy.LockCondition.NoWait);
                            try
                            {
                                qlm.Lock();
                                var so_ = validToCancelShippingOrders.FirstOrDefault(f => f.SHIPPING_ORDER_ID == orderId);
                                if (so_ != null)
                                {
                                    // The entity was loaded before the lock was taken. Reloading
                                    // it reads the status as it stands now, so a cancel or close
                                    // committed in the meantime is caught.
                                    soRep.Reload(so_);
                                    if (so_.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) ||
                                        so_.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                                    {
                                        result.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = so_.SHIPPING_ORDER_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = C.R("OutboundInfoService_000181")
                                        });
                                        continue;
                                    }

                                    try
                                    {
                                        // A failed check is reported for this order only and does
                                        // not stop the rest of the batch.
                                        so.CheckShippingOrderStatus(container, so_.SHIPPING_ORDER_ID, OrderOptionStep.Shipping, true, true, null, true, null, null, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        result.Add(new SyncResult
                                        {
                                            WH_ID = "",
                                            DATA_ID = so_.SHIPPING_ORDER_ID,
                                            DATA_LINE_ID = "",
                                            IS_OK = "N",
                                            ERROR_MSG = ex.Message
                                        });
                                        continue;
                                    }
                                    validOrderIds.Add(so_.SHIPPING_ORDER_ID);
                                }
                                else
                                {
                                    result.Add(new SyncResult
                                    {
                                        IS_OK = "N",
                                        DATA_ID = orderId,
                                        ERROR_MSG = C.R("SHIPPING_ORDER") +
                                                    C.R("NO_DATA")
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                result.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = orderId,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = ex.Message
                                });
                            }
                        }
                        // If nothing is left to reverse, the skip messages are returned as they
                        // are, and no status update or message is sent.
                        if (!validOrderIds.Any())
                        {
                            return result;
                        }
                        if (validOrderIds.Count > 0)
                        {
                            var shippingHistoryDetail = new List<shipping_detail_history>();
                            // Line ids from every requested order are pooled to get one min/max
                            // range. That range only narrows the query; the per-order LineIds
                            // filter below picks the exact lines. Example: order A asks for lines
                            // 2 and 9, order B for line 5. The query fetches lines 2 to 9 for both
                            // orders, then A keeps 2 and 9 and B keeps 5.
                            var minLineId = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct().Min();
                            var maxLineId = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct().Max();
                            //发货历史 可能是空的，可能是分配未发货
                            foreach (var roughShippingHistoryDetail in sohRep.GetByQuery(q =>
                                    validOrderIds.Contains(q.SHIPPING_ORDER_ID) &&
                                    q.SHIPPED_QTY > (decimal?)0 &&
                                    q.ORDER_LINE_ID >= minLineId &&
                                    q.ORDER_LINE_ID <= maxLineId, true).ToList().GroupBy(n => n.SHIPPING_ORDER_ID)
                                    )
                            {
                                // This First cannot throw, because validOrderIds holds only ids
                                // taken from shippingOrders.Orders. If the same order id is sent
                                // twice, only its first entry's LineIds are used here.
                                var order = shippingOrders.Orders.First(n => n.OrderId == roughShippingHistoryDetail.Key);
                                shippingHistoryDetail.AddRange(roughShippingHistoryDetail.Where(n => n.ORDER_LINE_ID != null && order.LineIds.Contains(n.ORDER_LINE_ID.Value)).ToList());
                            }

                            // SKUs returned here are reversed by SaveSerialCancelShipping, and all
                            // other SKUs by SaveCancelShipping. A SKU's lines are grouped across
                            // all valid orders into one work item.
                            var validSkus = GetIsSerialSku(container, shippingHistoryDetail);


                            var skus = shippingHistoryDetail.Select(s => s.SKU_ID).Distinct().ToList();
                            var sqldelegate = new List<SaveDelegate>();
                            var votes = new List<object>();
                            var allAsync = new List<IAsyncResult>();

                            foreach (var item in skus)
                            {
                                if (!validSkus.Contains(item))
                                {
                                    // The sort key is a string made of the order id and the line
                                    // id joined together, so line ids compare as text. Example:
                                    // line "10" sorts before line "9" in ascending order.
                                    var objVoteDatas = shippingHistoryDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                                    SaveDelegate del = new SaveDelegate(SaveCancelShipping);
                                    votes.Add(objVoteDatas);
                                    sqldelegate.Add(del);
                                }
                                else
                                {
                                    var objVoteDatas = shippingHistoryDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();
                                    SaveDelegate del = new SaveDelegate(SaveSerialCancelShipping);
                                    votes.Add(objVoteDatas);
                                    sqldelegate.Add(del);
                                }

                            }
                            // Each entry in votes is one SKU's shipped lines, ordered so that for
                            // the same order id, lines with higher line ids come first.
                            // ThreadExecLimit runs these groups in parallel, so a SKU is only ever
                            // reversed by one worker. This assignment replaces result, so the skip
                            // messages gathered above for in-transit, cancelled, closed, missing
                            // or failed orders are kept aside and added back to the returned list.
                            skippedResults = result;
                            result = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_detail_history>(votes, true, 0), (v, value) => SaveCancelShippingCallBack(container, value, v, wh), null);
                        }
                    }
                    // An empty result here means no work item produced any outcome. That covers
                    // the case where no shipped lines matched the requested line ids.
                    if (result.Count == 0)
                    {
                        result.AddRange(skippedResults);
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = ordrIdStrings,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000182")
                        });
                        return result;
                    }

                    // UpdateOrderStatus runs for all valid orders together. A non-empty string it
                    // returns is added to the result as a failure against the whole batch of
                    // requested ids, not against a single order.
                    var checkTaskInTransit = so.UpdateOrderStatus(
                        string.Join(",", validOrderIds),
                        OrderOptionStep.Shipping, true, result, wh);
                    if (!string.IsNullOrEmpty(checkTaskInTransit))
                    {
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = ordrIdStrings,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = $"{C.R("VAS_000273")},{C.R("VAS_000274")}:{checkTaskInTransit}"
                        });
                    }

                    result.InsertRange(0, skippedResults);

                    // Exception monitoring runs as a background task with its own scoped
                    // container. The request's container is not used inside it, and its cache is
                    // resolved from the new scope.
                    ScopedTask.Run((_container) =>
                     {
                         IWmsWorkContext __container = (IWmsWorkContext)_container;
                         var cache = __container.Resolve<CacheManagerEx>();
                         //发货异常监控--发货--取消发货
                         ShippingExceptionContext shippingExceptionContext;
                         foreach (var orderId in validOrderIds)
                         {
                             shippingExceptionContext = new ShippingExceptionContext(__container, cache, orderId);
                             shippingExceptionContext.outboundCancelShipping();
                         }
                     });

                    //取消发货自动化取消发货发送消息
                    ShippingCancelSendMessage(validOrderIds, wh, user, userssid);

                }

            }
            catch (Exception ex)
            {
                // An unexpected error is logged against the comma-joined list of all requested
                // ids, because it cannot be tied to any single order.
                result.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = ordrIdStrings,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });
            }
            return result;
        }
#endif
    }
}
