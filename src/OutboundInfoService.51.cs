/*
 * Cancels shipment for a batch of shipped pick lines across warehouses and returns one SyncResult
 * per rejected order, per processed line, or per batch-level failure. DetailCancelShipping checks
 * each distinct order under a per-order lock and drops the lines of orders that are missing,
 * cancelled, closed or fail the shipping-step status check. It then groups the remaining lines by
 * order and hands each group to SaveCancelShipping through a limited-parallel task runner.
 * SaveCancelShipping preloads the matching order details and BOM data, then cancels each line in
 * its own child container and database transaction. Once the line results return, order statuses
 * are updated from them, an integration record is queued and a cancel message is sent.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 出库信息Service
    /// </summary>
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 取消发货
        /// 支持多仓库
        /// </summary>
        /// <param name="pickDetailList"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public List<SyncResult> DetailCancelShipping(List<shipping_detail_history> pickDetailList, IWmsWorkContext unity)
        {
            // An empty request is rejected with an exception before any repository is resolved, so
            // the caller gets no result list in that case.
            if (StringHelper.IsEmpty(pickDetailList))
            {
                throw new Exception(C.R("Outbound_001233"));
            }
            var result = new List<SyncResult>();
            var oOrderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            var shippingOrderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var oCrudPickDetailRepository = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var oOutboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var shippingFun = unity.Resolve<OutboundFunction>();
            var user = UserContext.GetLoginUser();//当前用户信息
            var userssid = UserContext.GetUserSessionID();//获取当前的用户唯一标识
            var wh = unity.Resolve<WHConfigQueryDTO>();

            try
            {
                //获取请求集合里面所有的明细单单号
                var orderIds = pickDetailList.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList();

                //可以正常执行的订单集合
                var validOrderIds = new List<string>();

                // The lock manager is disposed only when the outer try block ends, so it stays
                // alive through the parallel save and status update below.
                using var lockMgmt = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing");
                var cm = unity.Resolve<CacheManagerEx>();

                // Every requested order is loaded in one query, and each one is looked up from
                // this list inside the loop.
                var orders = oOrderRepository.GetByQuery(q => orderIds.Contains(q.SHIPPING_ORDER_ID), true);

                foreach (var orderId in orderIds)
                {
                    SendBeginEventLog(unity, orderId, C.R("WMS订单取消发货"), null);

                    // The cached description is keyed by order ID and uses the lock's own expiry
                    // time, so it lasts as long as the lock.
                    cm.Set(new[] { "ShippingOrderProcessingDescr", orderId }, "CancelShipping", lockMgmt.ExpireSecondTime);
                    lockMgmt.Init(orderId);
                    try
                    {
                        // The lock is taken before the status checks, so each order's status is
                        // read and judged under the lock.
                        lockMgmt.Lock();
                        var order = orders.FirstOrDefault(p => p.SHIPPING_ORDER_ID == orderId);
                        if (order != null)
                        {

                            // The order is reloaded after locking, so its status reflects the
                            // database at that moment rather than the earlier batch query.
                            oOrderRepository.Reload(order);
                            //判断WMS单据是否已作废 或 已关闭
                            if (order.ORDER_STATUS_SC == CommonStatus.Cancelled || order.ORDER_STATUS_SC == CommonStatus.Closed)
                            {
                                result.Add(new SyncResult
                                {
                                    WH_ID = "",
                                    DATA_ID = order.SHIPPING_ORDER_ID,
                                    DATA_LINE_ID = "",
                                    IS_OK = "N",
                                    ERROR_MSG = C.R("OutboundInfoService_000181")
                                });
                                continue;
                            }
                            else
                            {
                                try
                                {
                                    // The status check reports failure by throwing; its message
                                    // becomes this order's error row and the order is left out of
                                    // validOrderIds.
                                    shippingFun.CheckShippingOrderStatus(unity, order.SHIPPING_ORDER_ID, OrderOptionStep.Shipping, true);
                                }
                                catch (Exception oe)
                                {
                                    result.Add(new SyncResult
                                    {
                                        WH_ID = "",
                                        DATA_ID = order.SHIPPING_ORDER_ID,
                                        DATA_LINE_ID = "",
                                        IS_OK = "N",
                                        ERROR_MSG = oe.Message
                                    });
                                    continue;
                                }
                            }
                        }
                        else
                        {
                            // An order ID with no matching record gets a failure row without WH_ID
                            // or DATA_LINE_ID.
                            result.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA_ID = orderId,
                                ERROR_MSG = C.R("SHIPPING_ORDER") + C.R("NO_DATA")
                            });
                            continue;
                        }

                        validOrderIds.Add(order.SHIPPING_ORDER_ID);
                    }
                    catch (Exception ae)
                    {
                        // A failure while locking or checking affects only this order; the loop
                        // goes on with the next ID.
                        result.Add(new SyncResult
                        {
                            WH_ID = "",
                            DATA_ID = orderId,
                            DATA_LINE_ID = "",
                            IS_OK = "N",
                            ERROR_MSG = ae.Message
                        });
                        continue;
                    }
                }

                // When every order was rejected, only the rejection rows are returned and nothing
                // is saved.
                if (!validOrderIds.Any())
                {
                    return result;
                }

                // Only lines of orders that passed the checks continue. For example, lines for
                // orders A, A and B with B rejected leave the two A lines.
                pickDetailList = pickDetailList.Where(f => validOrderIds.Contains(f.SHIPPING_ORDER_ID)).ToList();
                // The whole shipped quantity of each line is marked as cancellable.
                pickDetailList.ForEach(item => { item.AVAILABLE_CANCEL_QTY = item.SHIP_QTY; });

                CheckIsSerialSku(unity, pickDetailList);
                // An empty list throws here; the outer catch turns that into one failure row, and
                // any rejection rows already collected stay in the result.
                if (pickDetailList.Count == 0)
                {
                    throw new BusinessException(C.R("OutboundInfoService_000182"));
                }
                var shippingIdchunk = pickDetailList.Select(f => f.SHIPPING_ORDER_ID).Distinct().ToList();

                var commandList = new List<SaveDelegate>();
                var parameterList = new List<object>();
                var results = new List<IAsyncResult>();

                foreach (var item in shippingIdchunk)
                {
                    // Each order's lines form one parameter, sorted by warehouse descending, so
                    // one call to SaveCancelShipping handles exactly one order.
                    var detailList = pickDetailList.Where(a => a.SHIPPING_ORDER_ID == item).OrderByDescending(a => a.WH_ID).ToList();
                    var command = new SaveDelegate(SaveCancelShipping);

                    parameterList.Add(detailList);
                    commandList.Add(command);
                }

                // Each grouped order list runs through SaveCancelShipping, with parallelism capped
                // by ThreadExecLimit. The collected per-line results are appended after the
                // rejections from the validation loop above.
                var lineResults = MultiTaskFactory.GetResult<object, SyncResult>(
                    CommonMethod.ThreadExecLimit<shipping_detail_history>(parameterList), (o, i) =>
              {
                  return SaveCancelShipping(o, user, userssid, wh);
              }, null);
                result.AddRange(lineResults);
                // No line results at all is treated as a batch failure and handled by the outer
                // catch.
                if (lineResults.Count == 0)
                {
                    throw new BusinessException(C.R("OutboundInfoService_000182"));
                }
                // The status update and its error row both use the comma-joined distinct order
                // IDs, for example "A,B".
                var ShippingOrderIds = string.Join(",", pickDetailList.Select(f => f.SHIPPING_ORDER_ID).Distinct());
                var UpdateStatusResult = shippingFun.UpdateOrderStatus(ShippingOrderIds, OrderOptionStep.Shipping,
                    true, lineResults);
                // A non-empty string returned by the status update is reported as an extra failure
                // row; the line results already added are kept.
                if (!string.IsNullOrEmpty(UpdateStatusResult))
                {
                    result.Add(new SyncResult
                    {
                        WH_ID = "",
                        DATA_ID = ShippingOrderIds,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + UpdateStatusResult
                    });
                }
                // The integration record is written in its own scoped task with its own work
                // context, apart from this method's unity.
                ScopedTask.Run(p => AddIntegrationOutBoundDetail(p, pickDetailList, OutboundIntegrationType.DeleteOrder));

                ShippingCancelSendMessage(pickDetailList.Select(a => a.SHIPPING_ORDER_ID).Distinct().ToList(), wh, user, userssid);

            }
            catch (Exception e)
            {
                // DATA_ID joins the order ID of every remaining line without removing repeats, so
                // lines for A, A and B give "A,A,B".
                result.Add(new SyncResult
                {
                    WH_ID = "",
                    DATA_ID = string.Join(",", pickDetailList.Select(f => f.SHIPPING_ORDER_ID).ToArray()),
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000274") + ":" + e.Message
                });
            }
            return result;
        }
        /// <summary>
        /// 需在业务代码处理结果后再进行状态更新
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="loginUser"></param>
        /// <param name="userssid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> SaveCancelShipping(object obj,
                                                   DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh = null)
        {
            var result = new List<SyncResult>();

            // The login user is set again for the thread this call runs on, since the runner may
            // call it on a worker thread.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            // If obj is not a list of shipping_detail_history, pickDetailList is null and the next
            // Select throws.
            var pickDetailList = obj as List<shipping_detail_history>;
            List<bom> pickBomlist = new List<bom>();
            List<bom_detail> pickBomDetailList = new List<bom_detail>();
            List<shipping_order_detail> allDetailList = new List<shipping_order_detail>();
            using (var child = UnityTool.GetCreateChildContainer(ref wh))
            {
                var crudRepository = child.Resolve<CrudRepositoryBase>();
                var ids = pickDetailList.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var lineids = pickDetailList.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // Order IDs and line IDs are filtered separately, so this can also return other
                // line combinations; the exact order-and-line pair is matched later with First.
                allDetailList = crudRepository.GetByQueryAsync<shipping_order_detail>(q => ids.Contains(q.SHIPPING_ORDER_ID) && lineids.Contains((decimal?)q.LINE_ID)).Result;
                // Only details with a non-blank BOM_SKU give BOM IDs, and the BOM headers and BOM
                // lines are loaded for those IDs only.
                var bomids = allDetailList.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                pickBomlist = crudRepository.GetByQueryAsync<bom>(q => bomids.Contains(q.BOM_ID)).Result;
                pickBomDetailList = crudRepository.GetByQueryAsync<bom_detail>(q => bomids.Contains(q.BOM_ID)).Result;
            }
            List<string> pickHeaderIds = pickDetailList.Select(s => s.SHIPPING_ORDER_ID).ToList();
            foreach (var item in pickDetailList)
            {
                // Each line gets a fresh child container, unit of work and transaction, so a
                // failure on one line rolls back only that line.
                using (var child = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var unity = child.WorkContext as IWmsWorkContext;
                    SendBeginEventLog(unity, item.SHIPPING_ORDER_ID, C.R("WMS订单取消发货"), null);

                    //事物开启
                    UnitOfWork<scmwmsContext> uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
                    var finshInboundInfoFun = unity.Resolve<OutboundFunction>();
                    var crudRepository = unity.Resolve<CrudRepositoryBase>();
                    using var transaction = uow.DataContext.Database.BeginTransaction();
                    try
                    {
                        var r = finshInboundInfoFun.ExecuteCancelShippingInfo(unity, uow, item,
                                                                       loginUser.UserID);
                        // First throws when no preloaded detail matches the line's order and line
                        // ID; the catch below then rolls the line back.
                        var detialData = allDetailList.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.ORDER_LINE_ID);

                        // BOM info is updated only when the detail's BOM has a main-component
                        // entry whose component SKU equals this line's SKU.
                        if (pickBomDetailList.Any(a=>a.BOM_ID== detialData.BOM_SKU && a.IS_MAIN_CONPONENT=="Y" && a.COMPONENT_SKU_ID== item.SKU_ID))
                        {
                            UpdateShippingBomInfo(detialData, pickBomlist, pickBomDetailList, false, new List<shipping_detail_history>() { item }, crudRepository);
                        }
                        //事务提交
                        uow.Commit(true);
                        // The unit of work saves its changes inside the open transaction first,
                        // and the transaction commit then makes them final.
                        transaction.Commit();
                        result.Add(r);
                    }
                    catch (Exception oe)
                    {
                        transaction.Rollback();
                        // The unit of work is reset after the rollback, so tracked changes from
                        // the failed line are dropped.
                        uow.Reset();

                        // The failure row keeps the line's warehouse, order and line ID, and its
                        // message includes the order ID, the line ID and the exception text.
                        result.Add(new SyncResult
                        {
                            WH_ID = item.WH_ID,
                            DATA_ID = item.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                            IS_OK = "N",
                            ERROR_MSG = C.R($"{item.SHIPPING_ORDER_ID},{item.ORDER_LINE_ID.ToString()},错误信息:{oe.Message}")
                        });
                        continue;
                    }
                }
            }
            return result;
        }

        /// <summary>Outbound integration record kinds: no file shows their codes, so each is its name.</summary>
        private enum OutboundIntegrationType
        {
            DeleteOrder
        }

        /// <summary>
        /// Queues outbound integration records for the given shipped lines: no integration table or target is shown in
        /// the tree.
        /// </summary>
        private void AddIntegrationOutBoundDetail(IWmsWorkContext unity, List<shipping_detail_history> details, OutboundIntegrationType type)
        {
            throw new NotSupportedException("OutboundInfoService.AddIntegrationOutBoundDetail is not in this tree.");
        }
    }
}
