/*
 * Shipping-order operations for the warehouse service: revoking billing invoices, resending OMS
 * status, one-step shipping of an external order, copying entity data into DTOs, listing locations
 * and releasing empty trays. All of them read and write through the shared _crud helper and
 * _unitofWork, and resolve collaborating services and processors from the _unity container.
 * Writing methods open a database transaction on _unitofWork.DataContext, call
 * _unitofWork.Commit() to flush pending changes into it, and only then commit the transaction. The
 * two order-level flows also hold a lock keyed by "Shipping" and the order ID, scoped to the
 * warehouse, while they allocate or ship.
 */
using Autofac;
using FunctionStatusProxyService;
using MySql.Data.MySqlClient;
using Quantum.Applications;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Collections.Generic;
using Quantum.FrameWorkCore.DynamicSqlHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Tasks;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using Quantum.Framework.Core;
using Quantum.Framework.DataModel;
using Quantum.Framework.Infrastructure.Repository;
using Quantum.Framework.WebApp.Domain;
using Quantum.Framework.WebApp.WebAppFrameWork.Mvc.Session;
using SCM.Contract.Configration;
using SCM.Contract.Configration.IService;
using SCM.Contract.Log;
using SCM.Contract.Message;
using SCM.Contract.Mobile;
using SCM.Contract.RoleManage.IService;
using SCM.Contract.TMS7;
using SCM.Contract.WMS7;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WebApi;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO.Customization.Telvimex;
using SCM.WMS7.DTO.Customization.Telvimex.STO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Edit.Customer;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Export;
using SCM.WMS7.DTO.Find;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Print;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.DTO.ViewModels;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Customization.Telvimex.BaseInfoService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Export;
using SCM.WMS7.Service.Common.Export.Inventory;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.PicktoLightService;
using SCM.WMS7.Service.Common.PrintDlls;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.RedisCommmon;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Threading;


namespace SCM.WMS7.Service
{
    public partial class ShippingService : IShippingService, IAppService
    {
        /// <summary>
        /// 撤销计费请求: deletes the billing invoice of each billed order and marks it unbilled, one
        /// transaction an order; a failure is reported in that order's result.
        /// </summary>
        public List<SyncResult> RevokerBillingInvoice(List<string> orderIds)
        {
            // One SyncResult is added per shipping order found; IDs in orderIds that match no
            // order get no entry at all.
            var result = new List<SyncResult>();
            var billingService = _unity.Resolve<BillingService>();
            foreach (var order in _crud.GetByQuery<shipping_order>(x => orderIds.Contains(x.SHIPPING_ORDER_ID)))
            {
                // Each order gets its own transaction, disposed at the end of its loop pass, so
                // one failing order does not undo the orders handled before it.
                using var tran = _unitofWork.DataContext.Database.BeginTransaction();
                try
                {
                    // Only orders already billed ("Y") can be revoked; any other value throws here
                    // and comes back as IS_OK "N" with the Inv_000176 message formatted with the
                    // order ID.
                    if (order.IS_BILLING != "Y")
                    {
                        throw new BusinessException(string.Format(C.R("Inv_000176"), order.SHIPPING_ORDER_ID));
                    }
                    billingService.DeleteBillingInvoice(order.SHIPPING_ORDER_ID, BillBusinessType.Outbound);
                    order.IS_BILLING = "N";
                    _crud.Update(order);
                    // The unit-of-work commit flushes the invoice deletion and the IS_BILLING
                    // change into the open transaction; tran.Commit then makes them durable.
                    _unitofWork.Commit();
                    tran.Commit();
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = order.SHIPPING_ORDER_ID });
                    // The deletion message is sent only after this order's transaction has
                    // committed.
                    billingService.SendMessageForDeleteBillingInvoice();
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = order.SHIPPING_ORDER_ID, ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// 上传MES: sends the current status of each OMS order again (as ReceiptService.SendMes
        /// does for receipts), through OutboundProcessor.SendOMSStatusMessage.
        /// </summary>
        public List<SyncResult> SendMes(List<string> sids)
        {
            // The result has one entry per input ID, in input order, each with DATA_LINE_ID "1".
            var result = new List<SyncResult>();
            foreach (var sid in sids)
            {
                try
                {
                    var order = _crud.GetByID<shipping_order>(sid);
                    // An order qualifies only if it exists, came from OMS ("FromOms") and already
                    // has an OUTBOUND_ID; otherwise the Processor_000113 message is reported for
                    // that ID.
                    if (order == null || order.ORDER_FROM_SC != "FromOms" || string.IsNullOrEmpty(order.OUTBOUND_ID))
                    {
                        throw new BusinessException(C.R("Processor_000113"));
                    }
                    SCM.WMS7.Service.Common.Processor.OutboundProcessor.SendOMSStatusMessage(_unity, order, true);
                    result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = sid, DATA_LINE_ID = "1" });
                }
                catch (Exception ex)
                {
                    result.Add(new SyncResult() { IS_OK = "N", DATA_ID = sid, DATA_LINE_ID = "1", ERROR_MSG = ex.Message });
                }
            }
            return result;
        }

        /// <summary>
        /// Ships an external order in one step: sets line quantities and lot values from the
        /// request, then allocates, picks and ships the order, all under a per-order lock. Failures
        /// after the lock is taken come back as IS_OK "N" rather than an exception.
        /// </summary>
        public SyncResult OneClickShipping(OneClickShippingDTO oneClickShippingDTO)
        {
            // Most services are resolved before any checks run; a missing order or an order with
            // no lines returns IS_OK "N" before the lock is requested.
            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            var processorFactory = _unity.Resolve<AllocationProcessor>();
            var pickProcess = _unity.Resolve<PickProcessor>();
            var processorShipping = _unity.Resolve<ShippingProcessor>();
            var currentUser = UserContext.GetLoginUser();
            var shippingOrder = _crud.Get<shipping_order>(sp => sp.EXTERNAL_ORDER_ID == oneClickShippingDTO.ExternalId);
            if (shippingOrder == null)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("Outbound_001134"), oneClickShippingDTO.ExternalId)
                };
            }
            var orderDetails = _crud.GetByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
            if (orderDetails.Count == 0)
            {
                return new SyncResult()
                {
                    IS_OK = "N",
                    ERROR_MSG = string.Format(C.R("Outbound_001135"), shippingOrder.SHIPPING_ORDER_ID)
                };
            }
            var shippingOrderAppService = _unity.Resolve<ShippingOrderAppService>();
            List<shipping_order_detail> orderDetailsUpdated = new List<shipping_order_detail>();
            // The lock is keyed by "Shipping" plus the order ID with the RetyThreeTimes condition,
            // so a concurrent call on the same order contends here; it is released in the outer
            // finally even if Lock or SetWhId throws.
            var redisCacheLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", shippingOrder.SHIPPING_ORDER_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            try
            {
                redisCacheLocker.SetWhId(CommonMethod.GetWhGid(_unity));
                redisCacheLocker.Lock();
                // ReadCommitted is set explicitly for the transaction that covers the quantity
                // edits and the ship step.
                using (var currentTransaction = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        var orderDetailLot = _crud.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                        var orderDetailUdf = _crud.GetByQuery<shipping_detail_udf>(n => n.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                        foreach (var shippingDetailDTO in oneClickShippingDTO.OneClickShippingDetails)
                        {

                            // A request line updates an order line only when both its external
                            // line ID and SKU match; request lines that match nothing are skipped
                            // without an error.
                            var matchedDetail = orderDetails.FirstOrDefault(spd => (spd.EXTERNAL_LINE_ID == shippingDetailDTO.ExternalLineId && spd.SKU_ID == shippingDetailDTO.SkuId));
                            if (matchedDetail != null)
                            {
                                // The request quantity replaces the ordered quantity rather than
                                // adding to it.
                                matchedDetail.ORDER_QTY = shippingDetailDTO.Qty;
                                orderDetailsUpdated.Add(matchedDetail);
                                // This UDF loop runs before the lot loop below, so SOD_UDF10 and
                                // SOD_UDF9 take the lot's EXTERNAL_LOT and LOT_ATTR01 as they
                                // stood before this request's values are written onto the lot.
                                orderDetailUdf.ForEach(x =>
                                {
                                    if ((x.LINE_ID == matchedDetail.LINE_ID))
                                    {
                                        // Each field is touched only when the request carries a
                                        // non-empty value for it; empty request values keep the
                                        // stored ones.
                                        if (!StringHelper.IsEmpty(shippingDetailDTO.ExternalLot))
                                        {
                                            x.SOD_UDF10 = orderDetailLot.Where(s => s.LINE_ID == matchedDetail.LINE_ID).FirstOrDefault().EXTERNAL_LOT;
                                        }
                                        if (!StringHelper.IsEmpty(shippingDetailDTO.Lotattr01))
                                        {
                                            x.SOD_UDF9 = orderDetailLot.Where(s => s.LINE_ID == matchedDetail.LINE_ID).FirstOrDefault().LOT_ATTR01;
                                        }
                                        _crud.Update<shipping_detail_udf>(x);
                                    }
                                });
                                // The matching lot rows get the request's external lot and lot
                                // attribute 01, under the same non-empty rule.
                                orderDetailLot.ForEach(x =>
                                {
                                    if ((x.LINE_ID == matchedDetail.LINE_ID))
                                    {
                                        if (!StringHelper.IsEmpty(shippingDetailDTO.ExternalLot))
                                        {
                                            x.EXTERNAL_LOT = shippingDetailDTO.ExternalLot;
                                        }
                                        if (!StringHelper.IsEmpty(shippingDetailDTO.Lotattr01))
                                        {
                                            x.LOT_ATTR01 = shippingDetailDTO.Lotattr01;
                                        }
                                        _crud.Update<shipping_detail_lot>(x);
                                    }
                                });
                                _crud.Update<shipping_order_detail>(matchedDetail);
                            }
                        }

                        // The header total counts only matched lines; for example, matched lines
                        // with quantities 5 and 3 give 8, and unmatched order lines add nothing.
                        shippingOrder.TOTAL_ORDER_QTY = orderDetailsUpdated.Sum(s => s.ORDER_QTY);

                        _crud.Update<shipping_order>(shippingOrder);
                        // The edits are flushed before the empty check; if nothing matched, the
                        // exception below leads to the rollback in the catch, which discards them.
                        _unitofWork.Commit();
                        if (!orderDetailsUpdated.Any())
                        {
                            throw new BusinessException(string.Format(C.R("Outbound_001136"), shippingOrder.SHIPPING_ORDER_ID));
                        }
                        var skus = orderDetailsUpdated.Select(n => n.SKU_ID).ToArray();
                        // The SKU cache and SKU-rule cache are filled for the owner of the first
                        // updated line, covering every updated SKU.
                        cacheOwner.AddSkus(orderDetailsUpdated.First().SKU_OWNER_ID, skus);
                        cacheOwner.AddSkuRules(orderDetailsUpdated.First().SKU_OWNER_ID, skus);
                        shippingOrderAppService.ManualProcessShippingOrderNoCommit(shippingOrder.SHIPPING_ORDER_ID, orderDetailsUpdated.GroupBy(n => n.LINE_ID).ToDictionary(n => n.Key, n => n.Sum(p => p.ORDER_QTY)), OrderStatus.Shipped);
                        shippingOrderAppService.UnitOfWorkWrap.ResetCommit();
                        // The app service's unit of work is committed first, then the outer
                        // database transaction makes everything durable together.
                        shippingOrderAppService.UnitOfWorkWrap.Commit();
                        currentTransaction.Commit();
                        return new SyncResult()
                        {
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            IS_OK = "Y"
                        };
                    }
                    catch (Exception ex)
                    {
                        // The failure is logged with the order ID and the serialized exception
                        // before rolling back.
                        LogEx.LogInfo(C.R("出库订单" + shippingOrder.SHIPPING_ORDER_ID + "一键发货失败,失败原因:" + JsonConvert.JsonSerializer(ex, false)));
                        try
                        {
                            // Pending unit-of-work changes are reset so that tracked edits do not
                            // carry into later commits, then the database transaction is rolled
                            // back; a failure during rollback is only logged at debug level.
                            _unitofWork.Reset();
                            currentTransaction.Rollback();
                        }
                        catch (Exception rollbackEx)
                        {
                            LogEx.LogDebug(rollbackEx.Message);
                        }
                        // The original error message is returned, not the rollback error.
                        return new SyncResult()
                        {
                            DATA_ID = shippingOrder.SHIPPING_ORDER_ID,
                            IS_OK = "N",
                            ERROR_MSG = ex.Message
                        };
                    }
                    finally
                    {
                        currentTransaction.Dispose();
                    }
                }
            }
            finally
            {
                if (redisCacheLocker != null)
                {
                    redisCacheLocker.Dispose();
                }
            }
        }

        /// <summary>
        /// 填充基本信息
        /// </summary>
        /// <typeparam name="TBase"></typeparam>
        /// <typeparam name="T"></typeparam>
        /// <param name="newDto"></param>
        /// <param name="keyValue"></param>
        public void FillBaseInfo<TBase, T>(T newDto, params object[] keyValue) where TBase : class, new()
        {
            // keyValue is passed straight through as the primary key of TBase; if no row is found,
            // newDto is left unchanged.
            var entity = _crud.GetByID<TBase>(keyValue);
            if (entity == null)
            {
                return;
            }

            // The mapper writes the entity's values onto the existing DTO instance instead of
            // creating a new one.
            WmsAutoMapper.Mapper.Map(entity, newDto);
        }

        /// <summary>
        /// Returns only active locations whose usage code is in locUsages; an empty list yields an
        /// empty result.
        /// </summary>
        public List<LocationQueryDTO> GetLocations(List<string> locUsages, bool isNoTracking = false)
        {
            var locs = _crud.GetByQuery<location>(x => locUsages.Contains(x.LOC_USAGE_SC) && x.IS_ACTIVE == "Y", true, isNoTracking);
            return WmsAutoMapper.Mapper.Map<List<location>, List<LocationQueryDTO>>(locs);
        }

        public string EmptyTrayOutbound(List<ShippingOrderDetailEditDTO> list, string lpnType, string outboundNum)
        {
            // lpnType is used as a SKU ID; an unknown SKU returns the Outbound_001138 message
            // instead of throwing. On success the method returns an empty string, and failures
            // later on are rethrown.
            var sku = _crud.GetByQuery<sku>(c => c.SKU_ID == lpnType).FirstOrDefault();
            if (sku == null)
            {
                return C.R("Outbound_001138");
            }
            // The window runs from today's midnight up to, but not including, tomorrow's midnight,
            // e.g. a call at 15:20 covers 00:00 today to 00:00 tomorrow.
            var startDate = DateTime.Now.Date;
            var endDate = DateTime.Now.AddDays(1).Date;
            var processorFactory = _unity.Resolve<AllocationProcessor>();
            var outboundInfoService = _unity.Resolve<OutboundInfoService>();
            var baseInfoService = _unity.Resolve<BaseInfoService>();
            // When setting SYS-10189 is on, trays found at a pallet position are released by LPN
            // instead of by location.
            var isSplitLpnRelease = CacheSysSetting.IsSettingSwitchOn(_unity, "SYS-10189", null, false);
            using (var dbTran = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    #region  创建订单
                    // All calls on the same day share one EmptyLpn order; a new one is created
                    // only when none exists for today.
                    var order = _crud.GetByQuery<shipping_order>(c => c.CREATED_DATE >= startDate && c.CREATED_DATE < endDate && c.ORDER_TYPE_SC == "EmptyLpn").FirstOrDefault();
                    if (order == null)
                    {
                        var model = new ShippingOrderEditDTO()
                        {
                            ORDER_TYPE_SC = "EmptyLpn",
                            OWNER_ID = sku.OWNER_ID,
                            SKU_OWNER_ID = sku.OWNER_ID,
                            ORDER_STATUS_SC = OrderStatus.New.ToString(),
                            IS_ACTIVE = "Y"
                        };
                        var l = new List<object>();
                        l.Add(model);
                        baseInfoService.Save("SHIPPING_ORDER", l);
                        // The commit is needed so the re-query below can see the order just saved
                        // and read its generated SHIPPING_ORDER_ID.
                        _unitofWork.Commit();
                        order = _crud.GetByQuery<shipping_order>(c => c.CREATED_DATE >= startDate && c.CREATED_DATE < endDate && c.ORDER_TYPE_SC == "EmptyLpn").FirstOrDefault();
                    }
                    #endregion

                    #region 插入订单明细
                    var locs = list.Select(c => c.LOC).ToList();
                    // Active LPNs at all requested locations are loaded in a single query and then
                    // matched per line in memory.
                    var lpnInfo = _crud.GetByQuery<lpn>(c => c.IS_ACTIVE == "Y" && locs.Contains(c.PALLET_POSITION)).ToList();
                    foreach (var item in list)
                    {
                        item.SHIPPING_ORDER_ID = order.SHIPPING_ORDER_ID;
                        item.SKU_ID = sku.SKU_ID;
                        item.SKU_NAME = sku.SKU_NAME;
                        item.OWNER_ID = sku.OWNER_ID;
                        item.SKU_OWNER_ID = sku.OWNER_ID;

                        #region  放入LPNid
                        if (isSplitLpnRelease)
                        {
                            var tempLpn = lpnInfo.Where(c => c.PALLET_POSITION == item.LOC).FirstOrDefault();
                            if (tempLpn != null)
                            {
                                item.LPN_ID = tempLpn.LPN_ID;
                                // With an LPN found, the line carries the LPN ID and an empty LOC;
                                // lines with no LPN at their location keep their LOC.
                                item.LOC = "";
                            }
                        }
                        #endregion
                    }
                    var detailList = new List<object>();
                    detailList.AddRange(list);
                    baseInfoService.Save("SHIPPING_ORDER_DETAIL", detailList);
                    _unitofWork.Commit();  // 不提交出库订单分享而无法找到
                    #endregion

                    // Every New line on today's order is selected, including New lines left by
                    // earlier calls on the same day, not only the lines just inserted.
                    var shippingOrderDetail = _crud.GetByQuery<shipping_order_detail>(c => c.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && c.ORDER_STATUS_SC == OrderStatus.New).ToList();
                    #region  分配并且生成拣货单
                    var whGid = CommonMethod.GetWhGid(_unity);
                    // Allocation runs under the per-order lock with the RetryOneTimes condition;
                    // the lock is released when the using block ends.
                    using (var redisCacheLocker = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", order.SHIPPING_ORDER_ID, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        redisCacheLocker.SetWhId(whGid);
                        redisCacheLocker.Lock();

                        foreach (var item in shippingOrderDetail)
                        {
                            // Each line is allocated on its own: the processor is loaded with that
                            // line and then executed.
                            processorFactory.SetProcessData(item, true, true, null);
                            processorFactory.Exceute();
                        }
                        // Only pick details still New are redirected to outboundNum and flagged so
                        // that device tasks are created for them.
                        var shippingPickDetail = _crud.GetByQuery<shipping_pick_detail>(c => c.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID && c.ORDER_STATUS_SC == OrderStatus.New).ToList();
                        foreach (var x in shippingPickDetail)   // 需要修改"到" 并且下拣货任务
                        {
                            x.TO_LOC = outboundNum;
                            x.IS_CREATE_DEVICE_TASK = "Y";
                            _crud.Update(x);
                        }
                        _unitofWork.Commit();
                    }
                    #endregion
                    
                    // The allocated message is queued only after the commit, on a background task
                    // that resolves its own service from taskUnity, so that task runs against
                    // committed data.
                    dbTran.Commit();
                    #region  触发自动分配的模型
                    LogEx.LogInfo(C.R("自动分配:发送分配消息"));
                    new TaskContextWithWh(_unity).RunAsync((taskUnity) =>
                    {
                        var outboundService = taskUnity.Resolve<OutboundInfoService>();
                        outboundService.SendOrderAllocatedMessage(taskUnity, order.SHIPPING_ORDER_ID);
                    });
                    #endregion
                }
                catch (Exception e)
                {
                    // Rollback errors are logged at debug level, and the original exception is
                    // rethrown to the caller.
                    try { _unitofWork.Reset(); dbTran.Rollback(); } catch (Exception ex) { LogEx.LogDebug(ex.Message); }
                    throw e;
                }
            };
            return String.Empty;
        }
    }




}
