/*
 * Turns a wave's stock-up lines for one SKU into allocated and picked shipping pick lines, order
 * by order, and can then attach them to a shipping container. Callers set the wave with SetData,
 * which clears the per-pick settings, then set customer, container, target LPN and inventory
 * restriction with InitPickInfo, and then call StockupPick or StockupPickWithoutTransaction. Both
 * methods pass each order line through the allocation processor, then the pick processor, then the
 * stock-up processor. They write order totals back as raw SQL through ExecSql and store the pick
 * lines and operation logs. They then start a background task that updates wave status and asks
 * for replenishment.
 */
using SCM.WMS7.DTO;
using Autofac;
using Quantum.Framework;
using Quantum.Framework.Common;
using Quantum.FrameWorkCore.AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Common;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.RFCommon;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.Processor
{
    //前置条件:已存在波次单
    public class WavePickProcess : IWavePickProcess
    {

        /// <summary>
        /// 状态信息
        /// </summary>
        private IWmsWorkContext _unity;

        /// <summary>
        /// 业务单元对象
        /// </summary>
        private WMSUnitOfWork _unitofWork;

        //CRUD操作
        private CrudRepositoryBase _crud;

        /// <summary>
        /// 系统设置缓存
        /// </summary>
        private SCM.WMS7.Service.Common.Cache.CacheSysSetting _sysSetting;



        /// <summary>
        /// Only StockupPick reads this, passing IsSetToInv to pick-line generation; a null Options
        /// counts as false, and StockupPickWithoutTransaction always passes false.
        /// </summary>
        public WavePickOptions Options { get; set; }

        /// <summary>
        /// Made by the container (registered for IWavePickProcess): the work context and its unit of work,
        /// repository and system settings.
        /// </summary>
        public WavePickProcess(IWmsWorkContext unity)
        {
            // The work context is kept so each pick call can resolve its processors and services
            // from it.
            _unity = unity;
            _unitofWork = unity.Resolve<WMSUnitOfWork>();
            _crud = unity.Resolve<CrudRepositoryBase>();
            _sysSetting = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheSysSetting>();
        }


        /// <summary>
        /// Call this before InitPickInfo, because Reset clears customer, container, target LPN and
        /// restriction; the wave id is used only by the replenishment request that follows a pick.
        /// </summary>
        public void SetData(string waveId)
        {
            _waveId = waveId;
            Reset();

        }


        /// <summary>
        /// These values stay until the next SetData. With a container set and an empty customer,
        /// the pick fills the customer in from the orders. A non-empty target LPN overwrites
        /// TO_LPN_ID on every generated pick line.
        /// </summary>
        public void InitPickInfo(string customerId, string shippingContainerId, string pickTolpnId, InventoryRestrictDTO inventoryRestrict)
        {
            _customerId = customerId;
            _shippingContainerId = shippingContainerId;
            _pickTolpnId = pickTolpnId;
            _inventoryRestrict = inventoryRestrict;
        }

        CacheOwnerInfo _cacheOwnerInfo;


        /// <summary>
        /// 重置影响数据
        /// </summary>
        void Reset()
        {
            // The wave id is left as it is, so the same wave can be picked again with new pick
            // settings.
            _customerId = null;
            _shippingContainerId = null;
            _pickTolpnId = null;
            _inventoryRestrict = null;
        }

        string _waveId = null;
        string _customerId = null;
        string _shippingContainerId = null;
        string _pickTolpnId = null;

        SCM.WMS7.DTO.Api.InventoryRestrictDTO _inventoryRestrict = null;
        /// <summary>
        /// 初始化WaveDetail并发拣货
        /// </summary>
        /// <param name="stockups"></param>
        public void StockupPick(List<ShippingWaveStockupDTO> stockups)
        {
            // Lines with a picked quantity of zero or less are dropped before the empty check, so
            // input made only of such lines is rejected as empty.
            stockups = stockups.Where(n => n.PICKED_QTY > 0).ToList();
            CheckStockupInfo(stockups);
            var skuIds = stockups.Select(n => n.SKU_ID).Distinct();
            // Only one SKU is allowed per call; the replenishment request after the commit relies
            // on this when it uses skuIds.First().
            if (skuIds.Count() > 1)
            {
                throw new BusinessException(C.R("Processor_000062"));
            }

            var shippingOrderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            // With a container, all orders must belong to exactly one customer, since the
            // container is later set up with that customer id; orders of two customers give two
            // ids and throw.
            if (!string.IsNullOrEmpty(_shippingContainerId))
            {
                var cusIds = _unity.Resolve<IShippingService>().GetShippingTradePartnerQueryByParam(CommonMethod.BuildSearchParameters(shippingOrderIds.Count, new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = shippingOrderIds
                })).Select(n => n.CUSTOMER_ID).Distinct();
                if (cusIds.Count() != 1)
                {
                    throw new BusinessException(C.R("Processor_000063"));
                }

                // A customer given through InitPickInfo must match the orders' customer; if none
                // was given, the orders' customer is taken over and used for the container.
                if (string.IsNullOrEmpty(_customerId))
                {
                    _customerId = cusIds.First();
                }
                else
                {
                    if (_customerId != cusIds.First())
                    {
                        throw new BusinessException(C.R("Processor_000064"));
                    }
                }
            }

            var outbound = _unity.Resolve<OutboundCommonMethod>();
            var stockupProc = _unity.Resolve<StockupProcessor>();
            var allocationProc = _unity.Resolve<AllocationProcessor>();
            var pickProc = _unity.Resolve<PickProcessor>();
            var shippingcontainer = _unity.Resolve<ShippingContainerService>();
            var crud = _unity.Resolve<WMSCrudRepository>();

            var lineIds = stockups.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
            // Order lines and their BOM rows are read once, before the transaction, so each line
            // can later check whether its SKU is the main component of its BOM.
            List<shipping_order_detail> shippingDetails = crud.GetByQueryAsync<shipping_order_detail>(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).Result;
            var bomIds = shippingDetails.Where(w => !string.IsNullOrWhiteSpace(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
            List<bom_detail> bomDetails = new List<bom_detail>();
            if (bomIds != null && bomIds.Any())
            {
                bomDetails = crud.GetByQueryAsync<bom_detail>(q => bomIds.Contains(q.BOM_ID)).Result;
            }

            // From here until currentTransaction.Commit the work runs inside one database
            // transaction on the unit of work's context; any exception in the loop or in the
            // container step rolls it back.
            var currentTransaction = _unitofWork.DataContext.Database.BeginTransaction();

            // Gathers the pick lines of every order so they can be attached to the container after
            // the loop.
            var minAllocatePickDetailList = new List<shipping_pick_detail>();
            try
            {
                // Each pass handles one order id. The processors keep per-order state, so their
                // detail info is reset and the allocated and picked totals start at zero for each
                // order.
                foreach (var detail in shippingOrderIds)
                {
                    decimal allocatedOrderQty = 0;
                    decimal pickedOrderQty = 0;
                    allocationProc.ResetDetailInfo();
                    pickProc.ResetDetailInfo();
                    var allocatedDetails = new List<shipping_pick_detail>();
                    // Each group is one order line. The allocation processor loads that line, the
                    // stock lines become pick lines, and those are allocated, then picked. The
                    // stock-up records are then reduced by the picked amount.
                    foreach (var item in stockups.Where(s => s.SHIPPING_ORDER_ID == detail).GroupBy(g => new { SHIPPINGORDERID = g.SHIPPING_ORDER_ID, SHIPPINGORDERLINEID = g.ORDER_LINE_ID }))
                    {
                        var list = item.ToList();
                        var totalQty = item.Sum(n => n.PICKED_QTY);
                        //明细分批次验证
                        allocationProc.SetProcessData(item.Key.SHIPPINGORDERID, item.Key.SHIPPINGORDERLINEID.GetValueOrDefault(), null);
                        // An order line that the allocation processor cannot load stops the whole
                        // call.
                        if (allocationProc.Detail == null)
                        {
                            throw new BusinessException(C.R("AssetsManager_000018"));
                        }
                        stockupProc.SetProcessData(allocationProc.Detail, true, true);
                        var details = stockupProc.GeneratePickDetail(list, Options?.IsSetToInv ?? false, true);
                        if (!string.IsNullOrEmpty(_pickTolpnId))
                        {
                            foreach (var d in details)
                            {
                                d.TO_LPN_ID = _pickTolpnId;
                            }
                        }
                        allocationProc.SetInventoryRestrict(_inventoryRestrict);
                        allocationProc.ManualExceute(details);
                        // Order totals build up line by line through the pick-line helpers, and
                        // each order's total is written once, after all of its lines.
                        allocatedOrderQty += allocationProc.PickDetails.Sum(s => s.GetDetailAllocateQty(s.ALLOCATED_QTY));
                        // The pick processor works on the same order line and on the pick lines
                        // the allocation just produced, so it has to run after the allocation's
                        // ManualExceute.
                        pickProc.IgnoreStatus();
                        pickProc.SetProcessData(allocationProc.Detail, null, true);
                        pickProc.HasStockup = false;
                        pickProc.ManualExceute(allocationProc.PickDetails);
                        allocatedDetails.AddRange(pickProc.PickDetails);
                        //这里得到的是拣货数
                        var pick = pickProc.PickDetails.Sum(s => s.GetDetailPickedQty(s.PICKED_QTY));
                        pickedOrderQty += pick;
                        // Stock-up is set up again with the pick processor's detail and the
                        // original stock lines, then reduced by exactly the picked quantity. Its
                        // inventory cache is cleared before the next line.
                        stockupProc.SetProcessData(pickProc.Detail, true, true);
                        stockupProc.SetStockup(list);
                        stockupProc.Exceute(pick);
                        stockupProc.ClearInventoryCache();

                        if (bomDetails != null && bomDetails.Any())
                        {
                            // Only order lines whose SKU is the marked main component
                            // (IS_MAIN_CONPONENT "Y") of their BOM adjust the LPN BOM set counts.
                            if (bomDetails.Any(a => a.BOM_ID == allocationProc.Detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == allocationProc.Detail.SKU_ID))
                            {
                                // Only the pick lines built for this order line are passed on.
                                UpdatePickBomInfo(allocationProc.Detail, bomDetails, pickProc.PickDetails, crud);
                            }
                        }

                    }
                    //回写订单信息
                    allocationProc.UpdateOrderInfo(allocatedOrderQty);
                    // Allocation write-back always runs for the order; pick write-back runs only
                    // when something was picked. ExecSql does nothing when the generated SQL is
                    // empty.
                    ExecSql(allocationProc.ExecSqlStr, _unitofWork);

                    if (pickedOrderQty > 0)
                    {
                        pickProc.UpdateOrderInfo(pickedOrderQty);
                        ExecSql(pickProc.ExecSqlStr, _unitofWork);
                    }

                    if (allocatedDetails.Any())
                    {
                        // The order's pick lines are inserted in one batch.
                        crud.BatchInsert<shipping_pick_detail>(allocatedDetails.ToArray());
                    }

                    // The first commit covers the order write-back and pick lines before
                    // UpdateOrderStatus runs. The second commit covers the operation logs it
                    // produced; when a container is set, the container id is formatted into each
                    // log.
                    _unitofWork.Commit();
                    allocationProc.UpdateOrderStatus();
                    if (allocationProc.ShppingOperations != null && allocationProc.ShppingOperations.Any())
                    {
                        if (!string.IsNullOrEmpty(_shippingContainerId))
                        {
                            foreach (var item in allocationProc.ShppingOperations)
                            {
                                item.OPERATION_LOG = string.Format(C.R("Processor_000065"), item.OPERATION_LOG, _shippingContainerId);
                            }
                        }
                        _unitofWork.DataContext.shipping_operation.AddRange(allocationProc.ShppingOperations);
                    }
                    _unitofWork.Commit();
                    //发送拆件任务
                    allocationProc.SendMessageToOMS();
                    // Only pick lines of orders that got through both commits reach the container
                    // list.
                    minAllocatePickDetailList.AddRange(allocatedDetails);
                }


                // Container step: all picked lines are attached first. Then every order in the
                // waves of these orders is collected, so stock-up lines of the whole wave that
                // point at this container are updated with the container's order.
                if (!string.IsNullOrEmpty(_shippingContainerId))
                {
                    shippingcontainer.SetData(_shippingContainerId, _customerId, null, null, null, null);
                    shippingcontainer.Attached(minAllocatePickDetailList);

                    //2. 处理集货单
                    var OrderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                    var waveids = crud.GetQueryableByQuery<wave_detail>(q => OrderIds.Contains(q.SHIPPING_ORDER_ID)).Select(s => s.WAVE_ID).Distinct().ToList();
                    OrderIds = crud.GetQueryableByQuery<wave_detail>(q => waveids.Contains(q.WAVE_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();

                    var sdd = crud.GetByQuery<shipping_stockup_detail>(s => OrderIds.Contains(s.SHIPPING_ORDER_ID) && s.TO_LPN_ID == _shippingContainerId);
                    shippingcontainer.UpdateStockupContainer(sdd, shippingcontainer.Order);

                }

                // The unit of work is committed and then the transaction; the background task only
                // starts after both succeed.
                _unitofWork.Commit();
                currentTransaction.Commit();
                // The task context is captured here and applied on the worker thread. A child
                // container supplies its own work context, so the task does not use this call's
                // unit of work. Both steps swallow their errors, so a failure there does not fail
                // or undo the pick.
                var task = new TaskContext();
                var wh = _unity.Resolve<WHConfigQueryDTO>();
                new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var uw = scope.WorkContext as IWmsWorkContext;
                        try
                        {
                            // stockups has at least one line here because CheckStockupInfo
                            // rejected an empty list; wave status is recomputed from the first
                            // stock line's order only.
                            uw.Resolve<OutboundCommonMethod>().UpdateWaveStatus(stockups.First().SHIPPING_ORDER_ID, null, null, uw, true);
                        }
                        catch (Exception)
                        {

                        }
                        try
                        {
                            var locs = stockups.Select(n => n.LOC).Distinct().ToList();
                            // Replenishment is requested for the wave's single SKU at the distinct
                            // source locations of the stock lines.
                            uw.Resolve<BaseInfoService>().ExcReplenishment(_waveId, skuIds.First(), locs);
                        }
                        catch (Exception)
                        {
                        }

                    }
                }).Start();
            }
            catch (Exception ex)
            {
                // The rollback covers everything since BeginTransaction, including the per-order
                // commits, and the exception is passed on to the caller.
                currentTransaction.Rollback();
                throw ex;
            }
            finally
            {
                // The transaction is disposed on both success and failure.
                currentTransaction?.Dispose();
            }
        }

        /// <summary>
        /// 拣货更新明细
        /// </summary>
        /// <param name="detail"></param>
        /// <param name="bomDetails"></param>
        /// <param name="nowAllcoateDetails"></param>
        /// <param name="repo"></param>
        private void UpdatePickBomInfo(shipping_order_detail detail, List<bom_detail> bomDetails, List<shipping_pick_detail> nowAllcoateDetails, CrudRepositoryBase repo)
        {
            // These checks repeat the caller's test, so the method also returns early when called
            // for a line without a BOM or one that is not a main component.
            if (string.IsNullOrWhiteSpace(detail.BOM_SKU))
            {
                return;
            }
            if (!bomDetails.Any(a => a.BOM_ID == detail.BOM_SKU && a.IS_MAIN_CONPONENT == "Y" && a.COMPONENT_SKU_ID == detail.SKU_ID))
            {
                return;
            }

            // The Any above has matched this BOM and component, so First finds a row; it takes the
            // first row with that BOM and component.
            var bomDetail = bomDetails.First(f => f.BOM_ID == detail.BOM_SKU && f.COMPONENT_SKU_ID == detail.SKU_ID);

            // Picked quantity is summed per LPN. Pick lines without an LPN are left out, and null
            // PICKED_QTY values are skipped by Sum.
            Dictionary<string, decimal?> allocateHandleQty = nowAllcoateDetails.Where(w => !w.LPN_ID.CheckIsNull())
                .GroupBy(g => g.LPN_ID)
                .ToDictionary(k => k.Key, v => v.Sum(s => s.PICKED_QTY));
            if (allocateHandleQty != null)
            {
                var lpnIds = allocateHandleQty.Keys.ToList();
                // Only lpn_bom rows of the picked LPNs and of this line's BOM are loaded and
                // adjusted.
                var sa = repo.GetByQueryAsync<lpn_bom>(q => lpnIds.Contains(q.LPN_ID) && q.BOM_ID == detail.BOM_SKU, true, false).Result;
                foreach (var item in sa)
                {
                    // Units are turned into sets by dividing by the BOM quantity. Example: 12
                    // picked with BOM_QTY 4 gives 3 sets. Allocated goes from 5 to 2, stock-up
                    // goes from 2 to -1 and is raised to 0, and picked goes from 1 to 4.
                    decimal? afterChangeQty = allocateHandleQty[item.LPN_ID] / bomDetail.BOM_QTY;
                    item.ALLOCATED_SET_QTY = item.ALLOCATED_SET_QTY - afterChangeQty;
                    if (item.ALLOCATED_SET_QTY < 0)
                    {
                        item.ALLOCATED_SET_QTY = 0;
                    }
                    item.STOCKUP_SET_QTY = item.STOCKUP_SET_QTY - afterChangeQty;
                    if (item.STOCKUP_SET_QTY < 0)
                    {
                        item.STOCKUP_SET_QTY = 0;
                    }
                    item.PICKED_SET_QTY = item.PICKED_SET_QTY + afterChangeQty;
                }
            }
        }

        /// <summary>
        /// 初始化WaveDetail并发拣货
        /// </summary>
        /// <param name="stockups"></param>
        public void StockupPickWithoutTransaction(List<ShippingWaveStockupDTO> stockups)
        {
            // Same flow as StockupPick, with four differences. It opens no transaction and does no
            // rollback. It does no BOM set update. It uses plain quantity sums. It always passes
            // false for IsSetToInv.
            stockups = stockups.Where(n => n.PICKED_QTY > 0).ToList();
            CheckStockupInfo(stockups);
            var skuIds = stockups.Select(n => n.SKU_ID).Distinct();
            if (skuIds.Count() > 1)
            {
                throw new BusinessException(C.R("Processor_000062"));
            }

            if (!string.IsNullOrEmpty(_shippingContainerId))
            {
                // The same one-customer rule as StockupPick applies when a container is set.
                var cusIds = _unity.Resolve<IShippingService>().GetShippingTradePartnerQueryByParam(CommonMethod.BuildSearchParameters(stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList().Count, new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.In,
                    Value = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList()
                })).Select(n => n.CUSTOMER_ID).Distinct();
                if (cusIds.Count() != 1)
                {
                    throw new BusinessException(C.R("Processor_000063"));
                }

                if (string.IsNullOrEmpty(_customerId))
                {
                    _customerId = cusIds.First();
                }
                else
                {
                    if (_customerId != cusIds.First())
                    {
                        throw new BusinessException(C.R("Processor_000064"));
                    }
                }
            }

            var outbound = _unity.Resolve<OutboundCommonMethod>();
            var stockupProc = _unity.Resolve<StockupProcessor>();
            var allocationProc = _unity.Resolve<AllocationProcessor>();
            var pickProc = _unity.Resolve<PickProcessor>();
            var shippingcontainer = _unity.Resolve<ShippingContainerService>();
            // The repository here is CrudRepositoryBase, and it is used only for the container
            // step.
            var crud = _unity.Resolve<CrudRepositoryBase>();
            try
            {
                var minAllocatePickDetailList = new List<shipping_pick_detail>();


                // Orders are taken from grouping the stock lines, and the processors' detail state
                // is reset before each order.
                foreach (var detail in stockups.GroupBy(n => n.SHIPPING_ORDER_ID))
                {
                    decimal allocatedOrderQty = 0;
                    decimal pickedOrderQty = 0;
                    allocationProc.ResetDetailInfo();
                    pickProc.ResetDetailInfo();
                    var allocatedDetails = new List<shipping_pick_detail>();
                    foreach (var item in detail.GroupBy(g => new { SHIPPINGORDERID = g.SHIPPING_ORDER_ID, SHIPPINGORDERLINEID = g.ORDER_LINE_ID }))
                    {
                        var list = item.ToList();
                        var totalQty = item.Sum(n => n.PICKED_QTY);
                        //明细分批次验证
                        allocationProc.SetProcessData(item.Key.SHIPPINGORDERID, item.Key.SHIPPINGORDERLINEID.GetValueOrDefault(), null);
                        if (allocationProc.Detail == null)
                        {
                            throw new BusinessException(C.R("AssetsManager_000018"));
                        }
                        stockupProc.SetProcessData(allocationProc.Detail, true, true);
                        var details = stockupProc.GeneratePickDetail(list, false, true);
                        if (!string.IsNullOrEmpty(_pickTolpnId))
                        {
                            foreach (var d in details)
                            {
                                d.TO_LPN_ID = _pickTolpnId;
                            }
                        }
                        allocationProc.SetInventoryRestrict(_inventoryRestrict);
                        allocationProc.ManualExceute(details);
                        // ALLOCATED_QTY and PICKED_QTY are summed directly, with a null total
                        // counted as zero.
                        allocatedOrderQty += allocationProc.PickDetails.Sum(s => s.ALLOCATED_QTY).GetValueOrDefault();
                        pickProc.IgnoreStatus();
                        pickProc.SetProcessData(allocationProc.Detail, null, true);
                        pickProc.HasStockup = false;
                        pickProc.ManualExceute(allocationProc.PickDetails);
                        allocatedDetails.AddRange(pickProc.PickDetails);
                        //这里得到的是拣货数
                        var pick = pickProc.PickDetails.Sum(s => s.PICKED_QTY).GetValueOrDefault();
                        pickedOrderQty += pick;
                        stockupProc.SetProcessData(pickProc.Detail, true, true);
                        stockupProc.SetStockup(list);
                        stockupProc.Exceute(pick);
                        stockupProc.ClearInventoryCache();
                    }
                    //回写订单信息
                    allocationProc.UpdateOrderInfo(allocatedOrderQty);
                    ExecSql(allocationProc.ExecSqlStr, _unitofWork);

                    if (pickedOrderQty > 0)
                    {
                        pickProc.UpdateOrderInfo(pickedOrderQty);
                        ExecSql(pickProc.ExecSqlStr, _unitofWork);
                    }

                    if (allocatedDetails.Any())
                    {
                        // Pick lines are added to the context and stored by the commit that
                        // follows.
                        _unitofWork.DataContext.shipping_pick_detail.AddRange(allocatedDetails);
                    }
                    _unitofWork.Commit();
                    allocationProc.UpdateOrderStatus();
                    if (allocationProc.ShppingOperations != null && allocationProc.ShppingOperations.Any())
                    {
                        if (!string.IsNullOrEmpty(_shippingContainerId))
                        {
                            foreach (var item in allocationProc.ShppingOperations)
                            {
                                item.OPERATION_LOG = string.Format(C.R("Processor_000065"), item.OPERATION_LOG, _shippingContainerId);
                            }
                        }
                        _unitofWork.DataContext.shipping_operation.AddRange(allocationProc.ShppingOperations);
                    }
                    _unitofWork.Commit();
                    //发送拆件任务
                    allocationProc.SendMessageToOMS();
                    // Only orders that got through both commits add their pick lines to the
                    // container list.
                    minAllocatePickDetailList.AddRange(allocatedDetails);
                }


                // The container step is the same as in StockupPick: attach the picked lines, then
                // update the wave's stock-up lines that point at this container.
                if (!string.IsNullOrEmpty(_shippingContainerId))
                {
                    shippingcontainer.SetData(_shippingContainerId, _customerId, null, null, null, null);
                    shippingcontainer.Attached(minAllocatePickDetailList);

                    //2. 处理集货单
                    var OrderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                    var waveids = crud.GetQueryableByQuery<wave_detail>(q => OrderIds.Contains(q.SHIPPING_ORDER_ID)).Select(s => s.WAVE_ID).Distinct().ToList();
                    OrderIds = crud.GetQueryableByQuery<wave_detail>(q => waveids.Contains(q.WAVE_ID)).Select(s => s.SHIPPING_ORDER_ID).ToList();

                    var sdd = crud.GetByQuery<shipping_stockup_detail>(s => OrderIds.Contains(s.SHIPPING_ORDER_ID) && s.TO_LPN_ID == _shippingContainerId);
                    shippingcontainer.UpdateStockupContainer(sdd, shippingcontainer.Order);
                }

                // The final commit runs before the background task, which updates wave status and
                // asks for replenishment; the task ignores its own errors.
                _unitofWork.Commit();
                var task = new TaskContext();
                var wh = _unity.Resolve<WHConfigQueryDTO>();
                new ScopedTask(() =>
                {
                    task.SetTaskContext();
                    using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                    {
                        var uw = scope.WorkContext as IWmsWorkContext;
                        try
                        {
                            uw.Resolve<OutboundCommonMethod>().UpdateWaveStatus(stockups.First().SHIPPING_ORDER_ID, null, null, uw, true);

                        }
                        catch (Exception)
                        {

                        }
                        try
                        {
                            var locs = stockups.Select(n => n.LOC).Distinct().ToList();
                            uw.Resolve<BaseInfoService>().ExcReplenishment(_waveId, skuIds.First(), locs);
                        }
                        catch (Exception)
                        {
                        }

                    }
                }).Start();
            }
            catch (Exception ex)
            {
                // The exception is rethrown without a rollback here, so work from earlier commits
                // is not undone by this method.
                throw ex;
            }
        }

        /// <summary>
        /// 检查集货数据
        /// </summary>
        private static void CheckStockupInfo(List<ShippingWaveStockupDTO> stockups)
        {
            // Callers run this after dropping lines with no picked quantity, so an empty list
            // means nothing was picked.
            if (stockups.Count == 0)
            {
                throw new BusinessException(C.R("Processor_000066"));
            }
        }

        /// <summary>
        /// 执行Sql
        /// </summary>
        /// <param name="sql">Sql</param>
        /// <param name="unitOfWork">单元对象</param>
        private int SqlExecute(string sql, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // Returns the affected-row count from ExecuteSqlRaw, and callers ignore it. On failure
            // the statement text is logged and the original exception is rethrown with `throw;`.
            int result = 0;
            try
            {
                result = unitOfWork.DataContext.Database.ExecuteSqlRaw(sql);
            }
            catch (Exception)
            {

                LogEx.LogError("[" + sql + "],Sql Execute Error");
                throw;
            }
            return result;
        }

        /// <summary>
        /// Sql执行器
        /// </summary>
        /// <param name="executeSql">需要执行的Sql</param>
        /// <param name="unitOfWork">单元对象</param>
        private void ExecSql(string executeSql, UnitOfWork<scmwmsContext> unitOfWork)
        {
            // Empty or whitespace SQL means the processor had nothing to write back, so no
            // database call is made.
            if (string.IsNullOrWhiteSpace(executeSql))
            {
                return;
            }
            if (unitOfWork.DataContext.Database.IsOracle())
            {
                // On Oracle, one command takes one statement, so the batch is trimmed of outer
                // semicolons and run piece by piece; "UPDATE a ...;UPDATE b ...;" becomes two
                // calls.
                var sqlList = executeSql.ToString().Trim(';').Split(';', StringSplitOptions.RemoveEmptyEntries);
                foreach (var sql in sqlList)
                {
                    if (!string.IsNullOrWhiteSpace(sql))
                    {
                        SqlExecute(sql, unitOfWork);
                    }
                }
            }
            else
            {
                // Other providers receive the whole batch in one call.
                SqlExecute(executeSql.ToString(), unitOfWork);
            }
        }


    }
}
