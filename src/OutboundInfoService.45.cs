/*
 * Ships a batch of outbound orders and reports the outcome as a list of SyncResult entries. Each
 * requested order is checked first for cancelled or closed status and then by
 * CheckShippingOrderStatus, and only orders passing both go on. Picked pick-detail rows for the
 * requested lines of those orders are grouped by SKU, and each SKU's rows are saved through
 * SaveShippingInfo on worker tasks. If any save result comes back, order statuses are updated,
 * order write-back runs in a separate scoped task, and shipping messages are sent. Exceptions
 * inside the main block become one failure entry covering all requested ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.Processor;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Log;
using SCM.Contract.Cloud;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        public List<SyncResult> Shipping(OrderDetailActionRequest shippingOrders, WHConfigQueryDTO wh = null)
        {
            // The comma-joined ids are used as DATA_ID for batch-level failure entries.
            var orderIds = shippingOrders.Orders.Select(n => n.OrderId).ToList();
            string ids = string.Join(",", orderIds);
            List<SyncResult> result = new List<SyncResult>();

            // wh is passed by reference, so the resolver may set it, and the same wh then goes to
            // the worker saves and the status update.
            var uow = UnityTool.GetUnityContainer(ref wh);
            var soRepo = uow.Resolve<CrudRepository<shipping_order>>();
            var sodRepo = uow.Resolve<CrudRepository<shipping_order_detail>>();
            var spdRepo = uow.Resolve<CrudRepository<shipping_pick_detail>>();

            var _Outbound = uow.Resolve<OutboundCommonMethod>();
            var _Transaction = uow.Resolve<UnitOfWork<scmwmsContext>>();
            var _OutboundFunction = uow.Resolve<OutboundFunction>();

            // Read here on the calling thread and handed explicitly to each SaveShippingInfo call
            // below.
            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();
            try
            {
                #region 检查订单能否操作
                List<string> validOrderIds = new List<string>();
                // A requested id with no matching order row gets no result entry at all.
                var orders = soRepo.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true);
                foreach (var orderInfo in orders)
                {
                    if (orderInfo.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || orderInfo.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                    {
                        result.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = orderInfo.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = C.R("OutboundInfoService_000174")//订单已经取消或关闭
                        });
                        continue;
                    }

                    try
                    {
                        // Rejection is signalled by an exception, whose message becomes that
                        // order's failure entry.
                        _OutboundFunction.CheckShippingOrderStatus(uow, orderInfo.SHIPPING_ORDER_ID, OrderOptionStep.Shipping, false, false, null, true, null, null, true);
                    }
                    catch (Exception ex)
                    {
                        result.Add(new SyncResult()
                        {
                            WH_ID = "",
                            DATA_ID = orderInfo.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        });
                        continue;
                    }

                    // Only ids collected here feed the pick query, the status update, the
                    // write-back and the messages.
                    validOrderIds.Add(orderInfo.SHIPPING_ORDER_ID);
                }
                #endregion

                #region 准备要发货表头信息
                List<shipping_pick_detail> roughPicks = new List<shipping_pick_detail>();

                var lineIds = shippingOrders.Orders.SelectMany(n => n.LineIds).Distinct();
                // Min and Max throw on an empty sequence, so a request with no line ids ends in
                // the outer catch.
                var minLineId = lineIds.Min();
                var maxLineId = lineIds.Max();

                var pickAndLines = spdRepo.GetByQuery(q => validOrderIds.Contains(q.SHIPPING_ORDER_ID) && q.PICKED_QTY > 0
                && q.ORDER_LINE_ID >= minLineId && q.ORDER_LINE_ID <= maxLineId, true).GroupBy(n => n.SHIPPING_ORDER_ID);

                foreach (var roughPickDetail in pickAndLines)
                {
                    var order = shippingOrders.Orders.First(n => n.OrderId == roughPickDetail.Key);
                    // Rows without an ORDER_LINE_ID are dropped.
                    roughPicks.AddRange(roughPickDetail.Where(n => n.ORDER_LINE_ID.HasValue && order.LineIds.Contains(n.ORDER_LINE_ID.Value)));
                }

                var skus = roughPicks.Select(s => s.SKU_ID).Distinct().ToList();
                #endregion
                #region 准备要发货表体信息
                List<SaveDelegate> delegates = new List<SaveDelegate>();
                List<object> values = new List<object>();
                List<IAsyncResult> results = new List<IAsyncResult>();
                foreach (var item in skus)
                {
                    var details = roughPicks.Where(w => w.SKU_ID == item).OrderByDescending(o => o.SHIPPING_ORDER_ID + o.ORDER_LINE_ID.ToString()).ToList();

                    SaveDelegate save = SaveShippingInfo;
                    // Each entry of values is one SKU's pick list, which becomes the unit of work
                    // for one worker call.
                    values.Add(details);
                    delegates.Add(save);
                }
                #endregion

                #region 创建多线程
                // Each per-SKU list arrives as p and is saved with the user, session and warehouse
                // captured above.
                result = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<shipping_pick_detail>(values, true), (p, index) =>
                {
                    var pickDetails = p as List<shipping_pick_detail>;
                    return SaveShippingInfo(pickDetails, user, userssid, wh);
                });
                #endregion
                // No saved output means nothing was shipped, and returning here skips the status
                // update, the write-back and the messages.
                if (result.Count == 0)
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = ids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("OutboundInfoService_000175")//订单没有发货数据
                    });
                    return result;
                }

                #region 更改订单的状态
                // A non-empty return is treated as error text and added as a batch-level failure,
                // but the write-back and messages below still run.
                var rel = _OutboundFunction.UpdateOrderStatus(string.Join(",", validOrderIds), OrderOptionStep.Shipping, false, result, wh);
                if (!string.IsNullOrEmpty(rel))
                {
                    result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = ids,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + rel
                    });
                }
                #endregion

                #region 订单回写
                // The write-back calls receive their own unit of work, subUow, rather than uow.
                ScopedTask.Run(subUow =>
                {
                    _Outbound.ShippingOrderRetransmission(subUow, validOrderIds, shippingOrders.OperatorId, "V4_OUTBOUNDORDER_SUCCESS");
                    _Outbound.ShippingOrderRetransmission_V4(subUow, validOrderIds, shippingOrders.Orders);
                });
                #endregion


                ShippingSendMessage(orders, validOrderIds, wh, user, userssid);
                SendMessage(uow);
            }
            catch (Exception ex)
            {
                // Entries already in result are kept, and this adds one failure covering all
                // requested ids.
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = ids,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message
                });
            }
            return result;
        }
    }
}
