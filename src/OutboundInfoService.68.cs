/*
 * Confirms picking for stock already reserved against shipping orders, either from a list of
 * shipping order ids or from submitted stockup detail lines grouped by order. Both methods resolve
 * a per-warehouse container, open one lock scope named "ShippingStockupConfirmPick", and lock each
 * order id inside it before reading any data. Only orders whose stockup status is PartStockup or
 * Stockup go on. Their stockup lines become ShippingWaveStockupDTO rows whose PICKED_QTY is the
 * quantity still unpicked, and each order's rows are passed in one call to
 * BaseInfoService.ShippingWaveStockupPick with IsSetToInv set. Each order gets a SyncResult with
 * IS_OK "Y" or "N", and an exception from one order's pick does not stop the others.
 */
using AutoMapper;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.Framework.Cache;
using Quantum.Framework.Configuration;
using Quantum.Framework.Core.Common;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Infrastructure.Services;
using Quantum.Framework.WebApp.Utility;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Service;
using Quantum.FrameWorkCore.Utils;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Helper;
using SCM.WMS7.DTO.Helper.RFtest;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService : BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 发货单库存占用确认-拣货确认（根据发货单维度：有几个发货单就调用几次）
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="wh"></param>
        public List<SyncResult> StockupConfirmPick(List<string> shippingOrderIds, WHConfigQueryDTO wh = null)
        {
            // A null or empty id list returns this empty list before any container is resolved or
            // lock is taken.
            List<SyncResult> ret = new List<SyncResult>();
            if (shippingOrderIds == null || shippingOrderIds.Count == 0) return ret;

            // The repositories and services below all come from this warehouse-specific container,
            // so they work against the same warehouse.
            var container = UnityTool.GetUnityContainer(ref wh);
            var UoW = container.Resolve<UnitOfWork<scmwmsContext>>();
            var baseRepo = container.Resolve<CrudRepositoryBase>();
            var shippingStockupRepo = container.Resolve<CrudRepository<shipping_stockup_detail>>();

            //添加发货单级队列锁
            string functionName = "ShippingStockupConfirmPick";
            // The outer lock is created with the NoWait condition, and the same object is then
            // initialised once per order with RetyThreeTimes for the sub-locks.
            using (var seqLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(functionName, null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                foreach (var _shippingOrderId in shippingOrderIds)
                {
                    // The warehouse id is set again before each Init, so every order-level
                    // sub-lock carries the warehouse from this container.
                    seqLock.SetWhId(CommonMethod.GetWhGid(container));
                    //子锁不用写方法名，只用第三级
                    seqLock.Init(_shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    // All orders are locked before the query below, in input order, so the status
                    // checks and picks run while the locks are held.
                    seqLock.Lock();
                }
                var shippingOrders = baseRepo.GetByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), true);
                string[] notShippingOrderIds = null;
                // Finds requested ids with no stored order. Input [A,B,C] with A and C found gives
                // [B]. Duplicate input [A,A] with A found gives Count 2 > 1, but Except yields
                // nothing, so no error is added.
                if (shippingOrders.Count == 0)
                {
                    notShippingOrderIds = shippingOrderIds.ToArray(); 
                }
                else if (shippingOrderIds.Count > shippingOrders.Count)
                {
                    notShippingOrderIds = shippingOrderIds.Except(shippingOrders.Select(n => n.SHIPPING_ORDER_ID)).ToArray();
                }

                if (notShippingOrderIds != null && notShippingOrderIds.Length > 0)
                {
                    foreach (var _notShippingOrderId in notShippingOrderIds)
                    {
                        // Each missing id is reported with the id itself in DATA.
                        ret.Add(new SyncResult { IS_OK = "N", DATA = _notShippingOrderId, ERROR_MSG = C.R("OutboundInfoService_000371") });
                    }
                }

                if (shippingOrders.Count == 0) return ret;

                var notNeedToShipingOrders = new List<shipping_order>();
                foreach (var _sOrder in shippingOrders)
                {
                    // An order that is not partly or fully stocked up is reported as "N" and
                    // dropped from further processing.
                    if (_sOrder.STOCKUP_STATUS_SC != OrderStockupStatus.PartStockup && _sOrder.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup)
                    {
                        ret.Add(new SyncResult { IS_OK = "N", DATA = _sOrder.SHIPPING_ORDER_ID, ERROR_MSG = C.R("OutboundInfoService_000372") });
                        notNeedToShipingOrders.Add(_sOrder);
                    }
                }
                shippingOrders.RemoveAll(notNeedToShipingOrders);
                if (shippingOrders.Count == 0) return ret;

                // The id list is narrowed to eligible orders, so the detail query below covers
                // only them.
                shippingOrderIds = shippingOrders.Select(n => n.SHIPPING_ORDER_ID).ToList();

                // Only stockup details with status New or PartStockup are loaded, then grouped by
                // order. An eligible order with no such detail forms no group and adds no entry to
                // ret.
                var neededStockStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                foreach (var item in shippingStockupRepo.GetQueryableByQuery(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID) && neededStockStatus.Contains(o.STOCKUP_STATUS_SC))
                    .ToList().GroupBy(n => n.SHIPPING_ORDER_ID).ToDictionary(n => n.Key, n => n.ToList()))
                {
                    var shippingOrderId = item.Key;
                    var shippingStockups = item.Value;
                    var shippingWaveStockupDTOs = new List<ShippingWaveStockupDTO>();
                    if (shippingStockups.Count() > 0 && shippingStockups.Any())
                    {
                        foreach (var _shippingOrder in shippingStockups)
                        {
                            var shippingWaveStockupDTO = new ShippingWaveStockupDTO();
                            // Extend runs first, so the explicit assignments below override any of
                            // the same fields it sets.
                            shippingWaveStockupDTO.Extend(_shippingOrder);
                            shippingWaveStockupDTO.LINE_ID = Convert.ToDecimal(_shippingOrder.LINE_ID);
                            shippingWaveStockupDTO.OWNER_ID = _shippingOrder.OWNER_ID;
                            shippingWaveStockupDTO.LOC = _shippingOrder.LOC;
                            shippingWaveStockupDTO.ORDER_LINE_ID = Convert.ToDecimal(_shippingOrder.ORDER_LINE_ID);
                            // PICKED_QTY is the quantity still to pick, not the quantity already
                            // picked. STOCKUP_QTY 10 with PICKED_QTY 4 gives 6.
                            shippingWaveStockupDTO.PICKED_QTY = Convert.ToDecimal(_shippingOrder.STOCKUP_QTY - _shippingOrder.PICKED_QTY);
                            shippingWaveStockupDTO.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                            shippingWaveStockupDTO.SKU_ID = _shippingOrder.SKU_ID;
                            shippingWaveStockupDTO.LPN_ID = _shippingOrder.LPN_ID;
                            shippingWaveStockupDTOs.Add(shippingWaveStockupDTO);
                        }
                    }
                    // Customer and wave are read from the first detail in the group. A group
                    // always has at least one detail, so a row is returned here.
                    string customerId = shippingStockups.FirstOrDefault().CUSTOMER_ID;
                    string waveId = shippingStockups.FirstOrDefault().WAVE_ID;
                    // The service is resolved from the same container on every iteration, so it
                    // targets the same warehouse as the lock and the queries.
                    var baseInfo = container.Resolve<BaseInfoService>();
                    try
                    {
                        baseInfo.ShippingWaveStockupPick(
                        waveId,
                        customerId,
                        null,
                        shippingWaveStockupDTOs,
                        null,
                        null,
                        shippingOrderId,
                        new WavePickOptions { IsSetToInv = true });
                        // On success DATA holds the order id, matching the failure entries of this
                        // method.
                        ret.Add(new SyncResult { IS_OK = "Y", DATA = shippingOrderId, ERROR_MSG = C.R("OutboundInfoService_000373") });
                    }
                    catch (Exception ex)
                    {
                        // The exception message becomes the error text, and the loop moves on to
                        // the next order.
                        ret.Add(new SyncResult { IS_OK = "N", DATA = shippingOrderId, ERROR_MSG = ex.Message });
                    }
                }
            }

            // The list holds missing-order results first, then ineligible orders, then one result
            // for each processed order.
            return ret;
        }

        /// <summary>
        /// 发货单库存占用确认-拣货确认（根据发货单明细维度：传几个明细就执行一次，但是会进行过滤出表体的发货单，然后遍历发货单进行库存占用确认）
        /// </summary>
        /// <param name="shippingStockupDetailQueryDTOs"></param>
        /// <param name="wh"></param>
        public List<SyncResult> TaskStockupConfirmPick(List<ShippingStockupDetailQueryDTO> shippingStockupDetailQueryDTOs, WHConfigQueryDTO wh = null)
        {
            // There is no early return here; an empty detail list produces no groups and returns
            // this empty list after the lock scope.
            List<SyncResult> ret = new List<SyncResult>();

            var container = UnityTool.GetUnityContainer(ref wh);
            var UoW = container.Resolve<UnitOfWork<scmwmsContext>>();
            var baseRepo = container.Resolve<CrudRepositoryBase>();
            var shippingStockupRepo = container.Resolve<CrudRepository<shipping_stockup_detail>>();

            //添加发货单级队列锁
            string functionName = "ShippingStockupConfirmPick";
            using (var seqLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(functionName, null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                // Submitted lines are grouped by order id, and these keys drive both the per-order
                // sub-locks and the processing loop.
                var shippingOrders = shippingStockupDetailQueryDTOs.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);
                foreach (var key in shippingOrders.Keys)
                {
                    // As in the id-based method, the warehouse id is set before each order key is
                    // initialised and locked.
                    seqLock.SetWhId(CommonMethod.GetWhGid(container));
                    //子锁不用写方法名，只用第三级
                    seqLock.Init(key, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
                    seqLock.Lock();
                }

                foreach (var dic in shippingOrders)
                {
                    // Each order is loaded on its own, after all sub-locks are taken.
                    var shippingOrder = baseRepo.Get<shipping_order>(o => o.SHIPPING_ORDER_ID == dic.Key);
                    if (shippingOrder == null)
                    {
                        // DATA is null for a missing order, so the caller cannot tell from this
                        // entry which order failed.
                        ret.Add(new SyncResult { IS_OK = "N", DATA = null, ERROR_MSG = C.R("OutboundInfoService_000371") });
                        continue;
                    }
                    // This uses the same eligibility rule as the id-based method: only PartStockup
                    // or Stockup orders proceed.
                    if (shippingOrder.STOCKUP_STATUS_SC != OrderStockupStatus.PartStockup && shippingOrder.STOCKUP_STATUS_SC != OrderStockupStatus.Stockup)
                    {
                        ret.Add(new SyncResult { IS_OK = "N", DATA = null, ERROR_MSG = C.R("OutboundInfoService_000372") });
                        continue;
                    }

                    // This query has no status filter, unlike the id-based method; each
                    // FirstOrDefault below runs its own lookup against it.
                    IQueryable<shipping_stockup_detail> shippingStockupPickedRecords = shippingStockupRepo.GetQueryableByQuery(o => o.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);

                    var shippingWaveStockupDTOs = new List<ShippingWaveStockupDTO>();
                    foreach (ShippingStockupDetailQueryDTO item in dic.Value)
                    {
                        var shippingWaveStockupDTO = new ShippingWaveStockupDTO();
                        // The submitted line is matched by LINE_ID within the order. If no stored
                        // line matches, the submitted line is skipped.
                        var _shippingOrder = shippingStockupPickedRecords.FirstOrDefault(o => o.LINE_ID == item.LINE_ID && o.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID);
                        if (_shippingOrder == null) continue;
                        shippingWaveStockupDTO.Extend(_shippingOrder);
                        shippingWaveStockupDTO.LINE_ID = Convert.ToDecimal(_shippingOrder.LINE_ID);
                        shippingWaveStockupDTO.OWNER_ID = _shippingOrder.OWNER_ID;
                        shippingWaveStockupDTO.LOC = _shippingOrder.LOC;
                        shippingWaveStockupDTO.ORDER_LINE_ID = Convert.ToDecimal(_shippingOrder.ORDER_LINE_ID);
                        // The quantity rule matches the id-based method: stocked-up quantity minus
                        // the quantity already picked.
                        shippingWaveStockupDTO.PICKED_QTY = Convert.ToDecimal(_shippingOrder.STOCKUP_QTY - _shippingOrder.PICKED_QTY);
                        shippingWaveStockupDTO.SHIPPING_ORDER_ID = _shippingOrder.SHIPPING_ORDER_ID;
                        shippingWaveStockupDTO.SKU_ID = _shippingOrder.SKU_ID;
                        shippingWaveStockupDTO.LPN_ID = _shippingOrder.LPN_ID;
                        shippingWaveStockupDTOs.Add(shippingWaveStockupDTO);
                    }

                    // Customer and wave come from the first stored detail of the order, whichever
                    // submitted lines matched. The pick still runs if every submitted line was
                    // skipped and the list is empty.
                    string customerId = shippingStockupPickedRecords.FirstOrDefault().CUSTOMER_ID;
                    string waveId = shippingStockupPickedRecords.FirstOrDefault().WAVE_ID;
                    var baseInfo = container.Resolve<BaseInfoService>();
                    try
                    {
                        baseInfo.ShippingWaveStockupPick(
                        waveId,
                        customerId,
                        null,
                        shippingWaveStockupDTOs,
                        null,
                        null,
                        shippingOrder.SHIPPING_ORDER_ID,
                        new WavePickOptions { IsSetToInv = true });
                        // On success DATA holds the order mapped to ShippingOrderEditDTO from the
                        // entity loaded before the pick, and DATA_ID holds the order id.
                        ret.Add(new SyncResult { IS_OK = "Y", DATA = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrder, new ShippingOrderEditDTO()), DATA_ID = shippingOrder.SHIPPING_ORDER_ID, ERROR_MSG = C.R("OutboundInfoService_000373") });
                    }
                    catch (Exception ex)
                    {
                        // A failed pick returns the same shape as success, with the exception
                        // message as the error, and processing moves on to the next order.
                        ret.Add(new SyncResult { IS_OK = "N", DATA = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(shippingOrder, new ShippingOrderEditDTO()), DATA_ID = shippingOrder.SHIPPING_ORDER_ID, ERROR_MSG = ex.Message });
                    }
                }
            }

            // Results follow the grouping order of the submitted lines, one entry for each
            // distinct order id.
            return ret;
        }
    }
}
