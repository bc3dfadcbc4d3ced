/*
 * Runs automatic stock allocation for a batch of shipping orders and returns one SyncResult list
 * of outcomes, where IS_OK "N" marks a failure. Each requested order is first checked while
 * holding two per-order locks: customer strategy, request ship date, status and an allocation-step
 * status check, and the order ids that pass are collected. The requested lines of those orders are
 * then passed through order interception. Allocation runs either in parallel, one SaveAllocateInfo
 * call per order, or sequentially through Allocate. Finally UpdateOrderStatus is applied to the
 * valid orders, and exceptions become failure entries rather than propagating.
 */
using SCM.WMS7.DTO;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations.Operations;
using Newtonsoft.Json;
using Quantum.Common.VNPattern;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.Config;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.DTO.Other.ConvertValue;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.RF.Outbound;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.OutboundShipSort.Implement;
using SCM.WMS7.Service.Outbound.OutboundShipSort.Interface;
using SCM.WMS7.Service.RE;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.TimeLineLog;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.IService;
using Quantum.Framework.Orm;
using System.Reflection;
using SCM.WMS7.Service.Tools.Method;
using SnowFlake;
using System.Data;
using Module = SCM.WMS7.DTO.Enum.Module;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        public List<SyncResult> AutoAllocate(OrderDetailActionRequest shippingOrders, WHConfigQueryDTO wh = null)
        {
            // Every repository and helper below is resolved from this one work context, so they
            // share the same warehouse scope.
            IWmsWorkContext workContext = UnityTool.GetUnityContainer(ref wh);
            var shippingOrderAppServer = workContext.Resolve<CrudRepository<shipping_order>>();
            var orderDetailAppserver = workContext.Resolve<CrudRepository<shipping_order_detail>>();
            var shippingTradePartnerAppserver = workContext.Resolve<CrudRepository<shipping_trade_partner>>();
            var customerAppserver = workContext.Resolve<CrudRepository<customer>>();
            var outboundCommonMethods = workContext.Resolve<OutboundCommonMethod>();
            var outboundFunction = workContext.Resolve<OutboundFunction>();

            var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
            var outProcessManager = workContext.Resolve<IOrderInterceptionManager>();
            var outProcessDataProvide = workContext.Resolve<IOutboundProcessDataProvide>();
            // The interception manager must be initialised for the outbound module and given its
            // data provider before any Intercept call further down.
            outProcessManager.Init(Module.OutBound);
            outProcessManager.SetProvide(outProcessDataProvide);

            var user = UserContext.GetLoginUser();
            var userssid = UserContext.GetUserSessionID();

            //出库单号
            var orderIds = shippingOrders.Orders.Select(o => o.ShippingOrderId).ToList();
            // The comma-joined list of all requested ids serves as DATA_ID for failures that
            // concern the whole batch rather than one order.
            var shippingorderids = string.Join(",", orderIds);

            List<SyncResult> result = new List<SyncResult>();
            try
            {
                // Only its ValidOrderIds list is used; orders are added to it only after passing
                // every check in the loop, and later steps process only those ids.
                var shippingOrderProcessingForAllocateInfo = new
                {
                    ValidOrderIds = new List<string>()
                };

                // The batch-level "AutoAllocate" lock uses NoWait and is scoped to the warehouse
                // gid; it and the nested "ShippingOrderProcessing" lock are re-initialised per
                // order inside the loop.
                using (var quantumlock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    quantumlock.SetWhId(CommonMethod.GetWhGid(workContext));
                    quantumlock.SetExpireTime(1800000);
                    using (var e = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", lockCondition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                    {
                        quantumlock.SetExpireTime(1800000);
                        quantumlock.SetWhId(CommonMethod.GetWhGid(workContext));
                        CacheManagerEx cache = workContext.Resolve<CacheManagerEx>();
                        // All requested orders are loaded in one query, and each loop pass looks
                        // its order up in this list.
                        var querySO = shippingOrderAppServer.GetByQuery(o => orderIds.Contains(o.SHIPPING_ORDER_ID), true);
                        foreach (var item in orderIds)
                        {
                            string orderId = item;
                            SendBeginEventLog(workContext, orderId, C.R("自动分配"));
                            quantumlock.Init(orderId);
                            // The cache entry keyed by ShippingOrderProcessingDescr plus the order
                            // id is set to "Allocate" with the processing lock's expiry, before
                            // that lock is initialised and taken.
                            cache.Set(new[] { "ShippingOrderProcessingDescr", orderId }, "Allocate", e.ExpireSecondTime);
                            e.Init(orderId);
                            try
                            {

                                // Both locks are taken inside the per-order try, so an exception
                                // while locking fails only this order and the loop moves on.
                                quantumlock.Lock();
                                e.Lock();
                                var order = querySO.FirstOrDefault(o => o.SHIPPING_ORDER_ID == orderId);
                                if (order != null)
                                {
                                    //订单需先reload，可以避免订单类型等数据更新不及时的问题
                                    shippingOrderAppServer.Reload(order);

                                    // Trade partner rows share the shipping order id as key; if
                                    // none is found, reading CUSTOMER_ID throws and the catch
                                    // below records the failure for this order.
                                    var tradePartner = shippingTradePartnerAppserver.GetByID(new object[] { order.SHIPPING_ORDER_ID });

                                    //判断出库策略客户是否允许自动分配
                                    if (!string.IsNullOrEmpty(tradePartner.CUSTOMER_ID))
                                    {
                                        var customer = customerAppserver.GetByID(new object[] { tradePartner.CUSTOMER_ID });

                                        // An order is skipped when its customer's OUTBOUND_CELUE
                                        // text contains "20"; a missing customer or an empty
                                        // strategy lets it continue.
                                        if (customer != null && !string.IsNullOrEmpty(customer.OUTBOUND_CELUE) && customer.OUTBOUND_CELUE.Contains("20"))
                                        {
                                            result.Add(new SyncResult
                                            {
                                                WH_ID = "",
                                                DATA_ID = order.SHIPPING_ORDER_ID,
                                                DATA_LINE_ID = "",
                                                IS_OK = "N",
                                                ERROR_MSG = C.R($"出库订单{order.SHIPPING_ORDER_ID},【{tradePartner.CUSTOMER_ID}】客户出库策略设置不允许自动分配")
                                            });
                                            continue;
                                        }
                                    }

                                    var configIsUse = CacheMethod.GetSetting("SYS-10044", order.OWNER_ID, workContext);
                                    // The request-ship-date check applies only when the owner's
                                    // SYS-10044 setting value is "Y".
                                    if (configIsUse != null && configIsUse.VALUE == "Y")
                                    {
                                        if (order.REQUEST_SHIP_DATE.HasValue && order.REQUEST_SHIP_DATE != DateTime.MinValue)
                                        {
                                            string requestDate = order.REQUEST_SHIP_DATE.Value.ToShortDateString();

                                            // Both sides are cut to the date part, so only earlier
                                            // calendar days are rejected: a request date of the
                                            // 4th fails on the 5th, while a request date of the
                                            // 5th passes all day on the 5th.
                                            if (DateTime.Parse(DateTime.Now.ToShortDateString()) > DateTime.Parse(requestDate))
                                            {
                                                result.Add(new SyncResult { WH_ID = "", DATA_ID = order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000114") });
                                                continue;
                                            }
                                        }
                                    }

                                    if (order.ORDER_STATUS_SC.Equals(CommonStatus.Cancelled) || order.ORDER_STATUS_SC.Equals(CommonStatus.Closed))
                                    {
                                        result.Add(new SyncResult { WH_ID = "", DATA_ID = order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000134") });
                                        continue;
                                    }

                                    //检查订单是否能进行操作
                                    try
                                    {
                                        // Any exception thrown by this status check becomes this
                                        // order's failure message instead of aborting the batch.
                                        outboundFunction.CheckShippingOrderStatus(workContext, order.SHIPPING_ORDER_ID, OrderOptionStep.Allocate, false, true, null, true, null, null, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        result.Add(new SyncResult { WH_ID = "", DATA_ID = order.SHIPPING_ORDER_ID, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = ex.Message });
                                        continue;
                                    }

                                    shippingOrderProcessingForAllocateInfo.ValidOrderIds.Add(order.SHIPPING_ORDER_ID);
                                }
                                else
                                {
                                    // An id that has no matching order in the loaded list is
                                    // reported as no data.
                                    result.Add(new SyncResult { IS_OK = "N", DATA_ID = orderId, ERROR_MSG = C.R("SHIPPING_ORDER") + C.R("NO_DATA") });
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches anything else thrown for this order, including errors
                                // from locking or reloading.
                                result.Add(new SyncResult { IS_OK = "N", DATA_ID = orderId, ERROR_MSG = ex.Message });
                            }
                        }

                        // When no order passed validation, only the failures collected so far are
                        // returned, and no interception or allocation runs.
                        if (!shippingOrderProcessingForAllocateInfo.ValidOrderIds.Any())
                        {
                            return result;
                        }

                        if (CommonMethod.IsEnableThread())
                        {
                            var shippingOrderList = new List<shipping_order_detail>();
                            var pickedqty_line_list = shippingOrders.Orders.SelectMany(o => o.LineIds).Distinct();
                            var minLineId = pickedqty_line_list.Min();
                            var maxLineId = pickedqty_line_list.Max();
                            // Only lines that are not Closed and still have quantity left are
                            // loaded: order 10, allocated 3, picked 2, shipped 0 leaves 5, so the
                            // line is included.
                            var roughShippingOrderDetailsList = orderDetailAppserver.GetByQuery(q => shippingOrderProcessingForAllocateInfo.ValidOrderIds
                            .Contains(q.SHIPPING_ORDER_ID)
                            && q.ORDER_STATUS_SC != CommonStatus.Closed
                            && q.ORDER_QTY - q.ALLOCATED_QTY - q.PICKED_QTY - q.SHIPPED_QTY > (decimal?)0
                            && q.LINE_ID >= minLineId
                            && q.LINE_ID <= maxLineId, true).GroupBy(o => o.SHIPPING_ORDER_ID);
                            foreach (var roughShippingOrderDetail in roughShippingOrderDetailsList)
                            {
                                // Each group key comes from ValidOrderIds, which came from the
                                // request, so First finds a match; with duplicate ids in the
                                // request, the first entry's LineIds are used.
                                var order = shippingOrders.Orders.First(o => o.ShippingOrderId == roughShippingOrderDetail.Key);
                                shippingOrderList.AddRange(roughShippingOrderDetail.Where(sod => order.LineIds.Contains(sod.LINE_ID)));
                            }

                            foreach (var orderGroup in shippingOrderList.GroupBy(x => x.SHIPPING_ORDER_ID))
                            {
                                // The provider's data must be set to this order's lines right
                                // before Intercept is called for that order, because the provider
                                // is shared across all iterations.
                                outProcessDataProvide.SetProcessData(orderGroup.ToList()); //传入扩展数据
                                outProcessManager.Intercept(orderGroup.Key);
                            }

                            var orderIdsList = shippingOrderList.Select(x => x.SHIPPING_ORDER_ID).Distinct().ToList();
                            List<SaveDelegate> actions = new List<SaveDelegate>();
                            List<object> argObjecs = new List<object>();
                            List<IAsyncResult> iAsyncResultsList = new List<IAsyncResult>();
                            foreach (var item in orderIdsList)
                            {
                                // Each argument is the list of one order's lines sorted by SKU_ID,
                                // so each parallel call allocates exactly one order.
                                var shippingOrderDetailList = shippingOrderList.Where(m => m.SHIPPING_ORDER_ID == item).OrderBy(x => x.SKU_ID).ToList();
                                SaveDelegate saveDelegate = new SaveDelegate(this.SaveAllocateInfo);
                                argObjecs.Add(shippingOrderDetailList);
                                actions.Add(saveDelegate);
                            }

                            //多线程分配
                            result = MultiTaskFactory.GetResult<object, SyncResult>(CommonMethod.ThreadExecLimit<shipping_order_detail>(argObjecs, true), (arg, index) =>
                            {
                                // The login user and session id are read inside the callback and
                                // handed to SaveAllocateInfo together with the warehouse settings.
                                return SaveAllocateInfo(arg, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh);
                            });
                        }
                        else
                        {
                            var pickedqty_line_list = shippingOrders.Orders.SelectMany(o => o.LineIds).Distinct().ToList();
                            // The sequential path passes the valid order ids plus the distinct
                            // union of all requested line ids to Allocate.
                            result.AddRange(this.Allocate(shippingOrderProcessingForAllocateInfo.ValidOrderIds, pickedqty_line_list, wh));
                        }

                        // If neither path produced any result entry, a single failure for the
                        // whole batch is returned and order statuses are left unchanged.
                        if (result.Count == 0)
                        {
                            result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("OutboundInfoService_000135") });
                            return result;
                        }
                        else
                        {
                            // Statuses of the valid orders are updated from the allocation
                            // results; a non-empty return string is appended as one extra
                            // batch-level failure.
                            string abortInfo = outboundFunction.UpdateOrderStatus(string.Join(",", shippingOrderProcessingForAllocateInfo.ValidOrderIds), OrderOptionStep.Allocate, false, result, wh);
                            if (!string.IsNullOrEmpty(abortInfo))
                            {
                                result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + abortInfo });
                            }
                        }

                        var task = ScopedTask.Run(scopedContext =>
                        {
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                //记录错误信息
                result.Add(new SyncResult { WH_ID = "", DATA_ID = shippingorderids, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000274") + ":" + ex.Message });
            }

            // The list holds a mix of per-order and batch-level entries; the caller tells them
            // apart by DATA_ID, which is a single id or the comma-joined list.
            return result;
        }
    }
}
