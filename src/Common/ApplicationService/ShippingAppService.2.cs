/*
 * Ships and un-ships outbound orders by adding entry points to the shipping order application
 * service. The setter methods inject the strategy objects that the flows call, so the right setter
 * must run before a flow that uses that object. The partial flows, auto shipping and cancel
 * shipping, fill the order cache for one order and hand delegates to OrderProcessAsPossible. The
 * whole-order flows load picks or details with PICKED_QTY above zero on orders that are not
 * cancelled or closed. They then build one process per order with GetOrderDetailProcess and run
 * ShippingProcessor for each order, commit, and update waves. ShippingWholeOrderNew runs orders in
 * batches from WholeOrderBatchProcess and can cut large orders into line-limited slices.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Infrastruct;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.MiddlewareConfig;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Log.Model;
using SCM.Contract.TMS7;
using SCM.Contract.TMS7.ITMSService;
using SCM.Contract.WebWork.IService;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Logic;
using SCM.WMS7.DTO.Logic.ShippingOrderInfoPrint;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.QueryOption.Enum;
using SCM.WMS7.DTO.QueryOption.PickDetail;
using SCM.WMS7.DTO.QueryOption.ShippingDetail;
using SCM.WMS7.DTO.QueryOption.ShippingPickDetail;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extension;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Allot;
using SCM.WMS7.Service.Common.Processor.FeeCost;
using SCM.WMS7.Service.Common.Processor.FuncCheckSerial.Partial;
using SCM.WMS7.Service.Common.Processor.FuncRelease.Strategy;
using SCM.WMS7.Service.Common.Processor.Inventory;
using SCM.WMS7.Service.Common.Processor.Inventory.Inner;
using SCM.WMS7.Service.Common.Processor.InventoryAllocate;
using SCM.WMS7.Service.Common.Processor.Log;
using SCM.WMS7.Service.Common.Processor.Log.Strategy;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderSave;
using SCM.WMS7.Service.Common.Processor.ProxyService;
using SCM.WMS7.Service.Common.Processor.ReleaseFilter.ReleaseOccupyQuery;
using SCM.WMS7.Service.Common.Processor.ReleaseFilter.StatusFilter.ReleaseOccupyStatus;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.ThawProcessor;
using SCM.WMS7.Service.Common.Validators;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Transactions;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.ShippingSerialDetail;
using SCM.WMS7.Service.Tools;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingAppService : ShippingOrderAppService
    {
        // 拣货记录的生成过程
        private IGenerateShippingPickDetailProcess shippingPickGenerateProcess;

        // 发货历史的生成过程
        private IGenerateShippingHistoryDetailProcess generateProcess;

        // 额外补充的一些处理过程
        private IDataProcessor<shipping_detail_history> additionalProcess;

        // 取消出库的前置处理过程
        private IDataProcessor<shipping_detail_history> cancelShippingPreProcess;
        private ICommandProcessor preProcess;

        /// <summary>
        /// 生成发货单过程
        /// </summary>
        private IGenerateShippingOrderProcess orderGenerateProcess;

        /// <summary>
        /// 生成发货单过程（批量）
        /// </summary>
        private IGenerateBatchShippingOrderProcess batchOrderGenerateProcess;

        /// <summary>
        /// Passes the work context and both unit-of-work objects to the base class; every process
        /// field stays null until its setter is called.
        /// </summary>
        public ShippingAppService(IWmsWorkContext Unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(Unity, unitOfWork, unitOfWorkWrap) { }

        /// <summary>
        /// Stores the pick-record generator. AutoShippingAsPossible calls its FillPick and
        /// GenerateShippingPickDetail, and ManualShipping calls its GetProcessData; neither checks
        /// it for null. The overload taking IGenerateShippingHistoryDetailProcess fills a different
        /// field.
        /// </summary>
        public void SetGenerateProcess(IGenerateShippingPickDetailProcess shippingPickGenerateProcess)
        {
            this.shippingPickGenerateProcess = shippingPickGenerateProcess;
        }

        /// <summary>
        /// Optional hook: ExecuteShippingWholeOrderLocked runs it on each order's histories before
        /// that order's commit, and ShippingByOrderIds runs it once on all histories; both call it
        /// with ?. so an unset hook is skipped.
        /// </summary>
        public void SetAdditionalProcess(IDataProcessor<shipping_detail_history> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// Required by CancelShippingAsPossible, which calls FillHistory and GenerateData on it
        /// without a null check.
        /// </summary>
        public void SetCancelShippingPreProcess(IDataProcessor<shipping_detail_history> cancelShippingPreProcess)
        {
            this.cancelShippingPreProcess = cancelShippingPreProcess;
        }

        /// <summary>
        /// 自动发货
        /// 说明：定时任务发货专用
        /// 选取所有已完成拣货单生成拣货明细
        /// 不管是部分还是全部拣货都可以进行部分发货
        /// </summary>
        /// <param name="shippingOrderId">发货单号</param>
        public List<SyncResult> AutoShippingAsPossible(string shippingOrderId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            // Marks cancel flags for this one order before any cache is filled, the same first
            // step the whole-order entry points take for their order lists.
            this.MarkOrderCancelFlagByCencelRecord(new List<string>() { shippingOrderId });

            var shippingProc = this.Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            var serialServiceNew = this.Unity.Resolve<SerialServiceNew>();
            var ownerInfo = this.Unity.Resolve<CacheOwnerInfo>();

            // Puts the processor in its whole-shipped mode before OrderProcessAsPossible drives
            // it; the batched whole-order run uses NewLastestWholeShipped instead.
            shippingProc.NewWholeShipped();

            // 数据缓存加载
            shippingRelatedData.Fill(
                new List<string>() { shippingOrderId },
                new List<shipping_order>(),
                new List<shipping_process>(),
                new List<shipping_process_list>(),
                null,
                new List<shipping_trade_partner>(),
                new List<shipping_transport>(),
                new List<shipping_udf>()
                );

            // 发货分批过程
            return OrderProcessAsPossible(
                 shippingOrderId,
                 "自动发货",
                 // 获取发货明细
                 () =>
                 {
                     shippingRelatedData.Register(shippingOrderId);
                     return shippingRelatedData.GetDetails()
                         .Where(n => lineIds != null ? lineIds.Contains(n.LINE_ID) : true)
                         .Select(n => n.LINE_ID)
                         .ToList();
                 },
                 // 获取拣货单
                 () => shippingPickGenerateProcess.FillPick(pickIds == null ? new string[0] : pickIds.ToArray()),
                 // 生成拣货记录
                 (updateList) => shippingPickGenerateProcess.GenerateShippingPickDetail(updateList),
                 // ID分组方式
                 (details) => details.FirstOrDefault().LINE_NO,
                 shippingProc,
                 false,
                 false
                 );
        }

        /// <summary>
        /// 手工发货: ships what the generate process (SetGenerateProcess) gives for the order, under the
        /// order's manual-processing lock (SKU- or line-wide when given).
        /// </summary>
        public void ManualShipping(string shippingOrderId, string skuId, decimal? lineId)
        {
            var shippingProc = this.Unity.Resolve<ShippingProcessor>();
            OrderManualProcess(shippingOrderId, "手工发货", shippingProc, () =>
            {
                // Takes the data the pick generator already prepared, so the generator must be set
                // and loaded before this call.
                shippingProc.SetProcessData(shippingPickGenerateProcess.GetProcessData());
                shippingProc.Exceute(shippingOrderId);
            }, skuId, lineId);
        }

        /// <summary>
        /// 取消发货
        /// </summary>
        /// <param name="shippingOrderId">发货单号</param>
        /// <param name="lineIds">限制条件：行号</param>
        /// <param name="pickIds">限制条件：拣货单</param>
        /// <param name="shippingHistoryIds">限制条件：只取消指定批次，null 或 空表示全部取消</param>
        public List<SyncResult> CancelShippingAsPossible(
            string shippingOrderId,
            List<decimal> lineIds = null,
            List<string> pickIds = null,
            List<string> shippingHistoryIds = null)
        {
            // The begin event is logged before any data is loaded, so it is sent even when the
            // cancellation later fails.
            this.Unity.Resolve<OutboundInfoService>().SendBeginEventLog(Unity, shippingOrderId, C.R("WMS订单取消发货"), null);

            var shippingProc = this.Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();

            // 数据缓存加载
            shippingRelatedData.Fill(
                new List<string>() { shippingOrderId },
                new List<shipping_order>(),
                new List<shipping_process>(),
                new List<shipping_process_list>(),
                null,
                new List<shipping_trade_partner>(),
                new List<shipping_transport>(),
                new List<shipping_udf>()
                );

            // 发货分批过程
            return OrderProcessAsPossible(
                 shippingOrderId,
                 "取消发货",
                 // 获取发货明细
                 () =>
                 {
                     // Same line selection as auto shipping: Register first, then a null lineIds
                     // keeps all of the order's lines.
                     shippingRelatedData.Register(shippingOrderId);
                     return shippingRelatedData.GetDetails()
                         .Where(n => lineIds != null ? lineIds.Contains(n.LINE_ID) : true)
                         .Select(n => n.LINE_ID)
                         .ToList();
                 },
                 // 获取发货历史明细
                 () =>
                 {
                     // Without history ids the histories are loaded by order, and pickIds is
                     // passed only as its count, or -1 when it is null. With history ids the order
                     // id is null and the predicate alone picks the histories.
                     if (shippingHistoryIds == null || shippingHistoryIds.Count == 0)
                     {
                         return cancelShippingPreProcess.FillHistory(shippingOrderId, pickIds == null ? -1 : pickIds.Count);
                     }

                     return cancelShippingPreProcess.FillHistory(null, -1, (h) =>
                     {
                         return shippingHistoryIds.Contains(h.SHIPPING_HISTORY_ID);
                     });
                 },
                 // 批量执行取消发货
                 (updateList) => cancelShippingPreProcess.GenerateData(updateList),
                 // Each line's histories are cancelled through the shipping processor; the quantity given back counts.
                 (histories) =>
                 {
                     // The histories are set on the processor before Cancel, which reads them. The
                     // returned sum treats a null SHIPPED_QTY as 0, so histories with 5, null and
                     // 3 give 8.
                     shippingProc.SetCancelProcessData(histories);
                     shippingProc.Cancel(shippingOrderId);
                     return histories.Sum(n => n.SHIPPED_QTY.GetValueOrDefault());
                 },
                 shippingProc,
                 false,
                 false
                 );
        }

        /// <summary>
        /// 整单发货（同 ShippingWholeOrderNew）
        /// </summary>
        public List<SyncResult> ShippingWholeOrder(List<string> shippingOrderIds)
        {
            // Same result as calling ShippingWholeOrderNew directly.
            return ShippingWholeOrderNew(shippingOrderIds);
        }

        /// <summary>
        /// 走优化发货，发货单全发
        /// </summary>     
        public List<SyncResult> ShippingWholeOrderNew(List<string> shippingOrderIds)
        {
            // Wave updating is off while the batches run and turned back on before the single
            // UpdateWave over the WaveIds that every batch collected.
            this.SetIsUpdateWave(false);
            var syncResults = new List<SyncResult>();
            var batchProcess = this.Unity.Resolve<WholeOrderBatchProcess>();
            var repo = this.Unity.Resolve<CrudRepositoryBase>();

            // Counts each order's detail lines with PICKED_QTY above zero and keeps only orders at
            // or above LargeLineCount. With a limit of 500, an order with 620 picked lines is kept
            // and one with 40 is not.
            var shippingOrders = repo.GetQueryableByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.PICKED_QTY > 0)
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new { SHIPPING_ORDER_ID = n.Key, LINE_COUNT = n.Count() })
                .Where(n => n.LINE_COUNT >= batchProcess.LargeLineCount)
                .ToList();

            // Gives the batch process all requested ids plus the large orders and their line
            // counts; the batches and the large-line slicing come from this data.
            batchProcess.Init(shippingOrderIds, shippingOrders.Select(n => new LargeLineCountBatchData { OrderId = n.SHIPPING_ORDER_ID, LineCount = n.LINE_COUNT }).ToList());

            foreach (var shippingOrderId in batchProcess.GetBatchOrderIds())
            {
                var batchSyncResults = ExecuteShippingWholeOrder(shippingOrderId, batchProcess);
                syncResults.AddRange(batchSyncResults);

                // In large-line mode a batch with at least one result and no failure lets the loop
                // go on. An empty batch or any failure sets IsBatchDealCompleted, the same flag
                // the locked run sets once an order's remaining lines fit in one slice.
                if (batchProcess.LargeLineBatchDealData != null)
                {
                    if (batchSyncResults.Count != 0 && !batchSyncResults.Any(n => n.IS_OK == "N"))
                    {
                        continue;
                    }

                    batchProcess.LargeLineBatchDealData.IsBatchDealCompleted = true;
                }
            }

            // An empty overall result becomes a single failure result; otherwise the successful
            // results are merged by CommonMethod.MergeSucceedResult.
            if (syncResults.Count == 0)
            {
                // 0结果
                syncResults.Add(new SyncResult { IS_OK = "N", ERROR_MSG = "没有需要处理的订单数据" });
            }
            else
            {
                syncResults = CommonMethod.MergeSucceedResult(syncResults);
            }

            this.SetIsUpdateWave(true);
            this.UpdateWave(WaveIds);
            return syncResults;
        }

        /// <summary>
        /// 走优化发货，发货单全发，发货单批量执行
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="batchProcess"></param>
        /// <returns></returns>
        public List<SyncResult> ExecuteShippingWholeOrder(List<string> shippingOrderIds, WholeOrderBatchProcess batchProcess)
        {
            // Cancel flags are marked and a fresh tracking scope is started for the whole batch
            // before the lock wrap. The wrap hands its lock manager to the locked run, which
            // checks it for expiry.
            this.MarkOrderCancelFlagByCencelRecord(shippingOrderIds);
            this.UnitOfWorkWrap.UsingNewTracking();
            // All orders of the batch go through one lock wrap and one whole-order shipping run.
            return this.OrderProcessLockWrap(
                shippingOrderIds,
                (lock_ex) =>
                {
                    return ExecuteShippingWholeOrderLocked(lock_ex, shippingOrderIds, batchProcess);
                }
                );
        }

        /// <summary>
        /// The whole-order shipping of one batch under the order lock (the body of ExecuteShippingWholeOrder in the
        /// repeated copy ShippingAppService.cs): ships each order's picks and commits per order.
        /// </summary>
        private List<SyncResult> ExecuteShippingWholeOrderLocked(FunctionStatusProxyService.QuantumLockManagerProxy lockManager, List<string> shippingOrderIds, WholeOrderBatchProcess batchProcess)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            LogEx.LogInfo($"出库单{shippingOrderIds.First()}ShippingWholeOrder发货开始");
            List<SyncResult> results = new List<SyncResult>();

            var repo = this.Unity.Resolve<CrudRepositoryBase>();
            //预处理整单发货发货数据
            var shippingProc = this.Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            // The processor's mode is set before InitProcess and before any order is executed.
            shippingProc.NewLastestWholeShipped();

            // Orders in these statuses are skipped by the pick filter passed to Fill.
            var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };

            var details = new List<shipping_order_detail>();
            var picks = new List<shipping_pick_detail>();

            // Only in large-line mode the cache is first registered with a null order through the
            // concrete ShippingOrderRelatedData type, before Fill runs.
            if (batchProcess.LargeLineBatchDealData != null)
            {
                ((ShippingOrderRelatedData)shippingRelatedData).Register((shipping_order)null);
            }

            // Loads the batch's details and picks into the two local lists. Only the pick filter
            // is given, keeping picks with PICKED_QTY above zero on orders that are not cancelled
            // or closed.
            shippingRelatedData.Fill(
                shippingOrderIds,
                new List<shipping_order>(),
                new List<shipping_process>(),
                new List<shipping_process_list>(),
                details,
                new List<shipping_trade_partner>(),
                new List<shipping_transport>(),
                new List<shipping_udf>(),
                null,
                null,
                picks,
                null,
                null,
                n => n.PICKED_QTY > default(int) && !invalidStatus.Contains(n.ORDER_STATUS_SC),
                null,
                null,
                null,
                null,
                null);

            // With no picks the batch returns an empty list, which ShippingWholeOrderNew treats as
            // a finished large-line batch.
            if (!picks.Any())
            {
                return results;
            }

            PrepareCacheData(picks, false);
            // These options are set on one shared object before InitProcess. IsBatchDealDetail is
            // true only when a large-line slice is being shipped.
            var options = InitOptions();
            options.IsDealWhloleDetail = true;
            options.IsNewSendMessage = true;
            options.IsNoUsingSqlUpdatePick = true;
            options.IsUpdateOrderNotBySql = true;
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            options.IsBatchDealDetail = batchProcess.LargeLineBatchDealData != null;
            InitProcess(shippingProc, options);


            // Builds one process per order from the picks; each process carries the order id and
            // the line ids that the loop ships.
            var orderDetailActions = GetOrderDetailProcess(picks);
            var sdHasAnyPickByOrder = batchProcess.HasLargeLineCountData || IsOrderNeedDetached(orderDetailActions);
            //批量处理线数据,有批量处理数据或者需要分片处理的数据,托管,及时保存事务,避免事务过长

            UnitOfWorkWrap.SetDetachedCommitted(sdHasAnyPickByOrder);


            foreach (var process in orderDetailActions)
            {

                // Each order starts with commits blocked and ends with its own Commit. On an
                // exception, Reset drops that order's pending changes and a failure result is
                // recorded, and the loop goes on to the next order.
                UnitOfWorkWrap.ProhibitCommit();
                var shippingOrderId = process.OrderId;
                try
                {
                    var processLineIds = process.LineIds;
                    // Selects the order in the cache. When the order is not found, orderPicks
                    // stays null and is still passed to SetProcessData.
                    shippingRelatedData.Register(shippingOrderId, null);
                    List<shipping_pick_detail> orderPicks = null;
                    if (shippingRelatedData.GetOrder() != null)
                    {
                        orderPicks = shippingRelatedData.GetPicks();
                        if (batchProcess.LargeLineBatchDealData != null)
                        {
                            //按批次限制获取线数据
                            if (processLineIds.Count > batchProcess.LargeLineBatchDealData.BatchDealLimit)
                            {
                                processLineIds = processLineIds.OrderBy(n => n).Take(batchProcess.LargeLineBatchDealData.BatchDealLimit).ToList();
                                orderPicks = orderPicks.Where(n => processLineIds.Contains(n.ORDER_LINE_ID.Value)).ToList();
                            }
                            else
                            {
                                batchProcess.LargeLineBatchDealData.IsBatchDealCompleted = true;//结束标记
                                options.IsBatchDealDetail = false;
                            }
                        }

                        // Only the details of the lines being shipped, the chosen picks and the
                        // order are attached for tracking, so the commit writes just this slice.
                        var currentDetails = shippingRelatedData.GetDetails().Where(n => processLineIds.Contains(n.LINE_ID)).ToList();
                        UnitOfWorkWrap.Trackings(currentDetails);
                        UnitOfWorkWrap.Trackings(orderPicks);
                        TrackingOrder(shippingRelatedData);
                    }
                    shippingProc.SetProcessData(orderPicks);
                    shippingProc.Exceute(shippingOrderId);


                    additionalProcess?.Exceute(shippingProc.Histories);
                    // Expiry is checked after processing and before the commit. The exception
                    // sends the order to the catch, which resets its changes instead of committing
                    // without a held lock.
                    if (lockManager.IsExpired)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("锁定超时,请重试");
                    }
                    AppServiceCommon.Commit(this);
                    results.Add(new SyncResult() { IS_OK = "Y", ShippingOrderId = shippingOrderId });
                    // The wave id is collected into WaveIds for the UpdateWave calls after the
                    // loop.
                    AddWaveId(shippingProc.Order.WAVE_ID);

                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", ShippingOrderId = shippingOrderId, ERROR_MSG = ex.Message });

                    LogEx.LogInfo($"整单发货错误[{shippingOrderId}]");
                    LogEx.LogError(ex);

                }
                // Once the lock has expired the loop stops, and later orders in the batch get no
                // result at all.
                if (lockManager.IsExpired)
                {
                    break;
                }

            }

            // The event log is sent on a separate task with its own warehouse context, after every
            // order in the batch has been handled.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), (taskUnity) =>
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
            });
            UpdateWave(WaveIds);
            LogEx.LogInfo($"出库单{shippingOrderIds.First()}ShippingWholeOrder发货耗时【{sw.ElapsedMilliseconds}】");
            return results;
        }

        /// <summary>
        /// 整单发货
        /// </summary>
        public List<SyncResult> ShippingWholeOrderOld(List<string> shippingOrderIds, ShippingOrderOptionsConfig optionsConfig = null)
        {
            var tm = new Stopwatch();
            tm.Start();
            LogEx.LogInfo(C.R("出库单" + shippingOrderIds.First() + "ShippingWholeOrder发货开始"));

            // Cancel flags are marked and a fresh tracking scope is started before the cache
            // loads.
            this.MarkOrderCancelFlagByCencelRecord(shippingOrderIds);
            this.UnitOfWorkWrap.UsingNewTracking();
            var processResult = new List<SyncResult>();
            var repo = this.Unity.Resolve<CrudRepositoryBase>();
            var shippingProc = this.Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            shippingProc.NewWholeShipped();

            var details = new List<shipping_order_detail>();

            // 初始化
            int[] invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };

            // 数据缓存加载（只缓存发货数量大于0的数据）
            shippingRelatedData.Fill(
                shippingOrderIds,
                new List<shipping_order>(),
                new List<shipping_process>(),
                new List<shipping_process_list>(),
                details,
                new List<shipping_trade_partner>(),
                new List<shipping_transport>(),
                null,
                null,
                null,
                new List<shipping_pick_detail>(),
                null,
                n => n.PICKED_QTY > 0 && !invalidStatus.Contains(n.ORDER_STATUS_SC),
                n => n.PICKED_QTY > 0 && !invalidStatus.Contains(n.ORDER_STATUS_SC)
                );

            // 如果发货明细全部为0
            if (!details.Any())
            {
                // The call fails as a whole when no order has a picked detail.
                throw new BusinessException(C.R("Outbound_001188"));
            }

            var options = InitOptions();
            if (optionsConfig != null)
            {
                // Caller settings are applied before the fixed overrides below, so those overrides
                // win.
                options.Extend(optionsConfig);
            }

            options.IsExecuteDetailTimestamp = false; // 取消时间戳验证
            options.ProhibitUpdateOrder = false;
            options.IsNoUsingSqlUpdatePick = true; // 取消使用sql更新拣货记录的发货数量
            InitProcess(shippingProc, options);

            // 流程初始化（发货、取消发货）
            var orderList = GetOrderDetailProcess(details);

            // 计算是否需要启用卸载事务
            var detached = IsOrderNeedDetached(orderList);

            // 批量处理优化：不同的流程使用相同的处理器无法进行优化
            UnitOfWorkWrap.SetDetachedCommitted(detached);

            var waveIds = new List<string>();

            foreach (var process in orderList)
            {
                // Commits are blocked at the start of each order; the lock wrap is reset in
                // finally for every order, whether it succeeded or failed.
                UnitOfWorkWrap.ProhibitCommit();

                var shippingOrderId = process.OrderId;

                try
                {
                    OrderProcessLockWrap(shippingOrderId, "自动发货", () =>
                    {
                        var t1 = new Stopwatch();
                        t1.Start();

                        // 拣货加发货数量等于订单分配数量说明是全发订单，进行优化
                        var canExecuteWholeShipped = !process.PickCancelDatas.OrderCanceled && !process.ShippingCanceled;

                        // 全发优化算法
                        if (canExecuteWholeShipped)
                        {
                            var q = from h in repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                                    select new
                                    {
                                        PICKED_QTY = h.PICKED_QTY,
                                        SHIPPED_QTY = h.SHIPPED_QTY,
                                        ALLOCATED_QTY = h.ALLOCATED_QTY,
                                        CANCELLED_QTY = h.CANCELLED_QTY
                                    };

                            // Every line must be fully covered. For example, with ALLOCATED 10,
                            // PICKED 4 and SHIPPED 6 the line passes. With PICKED 0, SHIPPED 7 and
                            // CANCELLED 3 it also passes. With PICKED 3 and SHIPPED 2 it fails.
                            canExecuteWholeShipped = q.ToList().All(h =>
                            {
                                if (h.PICKED_QTY + h.SHIPPED_QTY == h.ALLOCATED_QTY)
                                {
                                    return true;
                                }
                                if (h.PICKED_QTY == 0 && h.SHIPPED_QTY != 0)
                                {
                                    if (h.SHIPPED_QTY + h.CANCELLED_QTY == h.ALLOCATED_QTY)
                                    {
                                        return true;
                                    }
                                }
                                return false;
                            });
                        }

                        // Both branches run the processor. The check only decides whether the
                        // order's wave id goes into the UpdateWave list.
                        if (canExecuteWholeShipped)
                        {
                            shippingProc.Exceute(shippingOrderId);
                            waveIds.Add(process.Header.WAVE_ID);
                        }
                        else
                        {
                            shippingProc.Exceute(shippingOrderId);
                        }

                        t1.Stop();

                        LogEx.LogInfo(C.R("出库单" + shippingOrderId + "ShippingWholeOrder发货耗时【" + t1.ElapsedMilliseconds + "】"));
                    });
                }
                catch (Exception ex)
                {
                    // Only failures are added, so a successful order leaves no entry in the
                    // returned list.
                    processResult.Add(new SyncResult
                    {
                        IS_OK = "N",
                        ShippingOrderId = shippingOrderId,
                        ERROR_MSG = ex.Message
                    });

                    LogEx.LogInfo("发货出错");
                    LogEx.LogError(ex);
                }
                finally
                {
                    this.ResetOrderProcessLockWrap();
                }
            }

            this.UpdateWave(waveIds);
            LogEx.LogInfo(C.R($"出库单{shippingOrderIds.First()}ShippingWholeOrder发货耗时【{tm.ElapsedMilliseconds}】"));
            return processResult;
        }

    /// <summary>
    /// Stores the history generator; this overload is chosen by the parameter type and leaves the
    /// pick generator untouched.
    /// </summary>
    public void SetGenerateProcess(IGenerateShippingHistoryDetailProcess generateProcess)
    {
        this.generateProcess = generateProcess;
    }

    /// <summary>
    /// Throws a business error when the pick-to-quantity map is empty.
    /// </summary>
    private void CheckHasPicks(Dictionary<shipping_pick_detail, decimal> picks)
    {
        if (!picks.Any())
        {
            throw new BusinessException(C.R("没有需要发货的拣货数据,请检查!"));
        }
    }

    /// <summary>
    /// 发货....
    /// </summary>
    /// <param name="shippingOrderIds">发货的出库单的id</param>
    /// <param name="pickIds">物流托id(面单预下发生成的出库单,发货后创建物流托,其它场景不用传参)</param>
    /// <param name="shippingOrderOptions"></param>
    /// <exception cref="Quantum.FrameWorkCore.ExceptionEx.BusinessException"></exception>
    public void ShippingByOrderIds(List<string> shippingOrderIds,
        ShippingOrderOptions shippingOrderOptions = null,
        List<string> pickIds = null)
    {
        UnitOfWorkWrap.UsingNewTracking();
        CrudRepositoryBase repo = this.Unity.Resolve<CrudRepositoryBase>();

        //预处理整单发货发货数据
        var shippingProc = this.Unity.Resolve<ShippingProcessor>();

        var shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
        shippingProc.NewWholeShipped();

        var details = new List<shipping_order_detail>();
        var picks = new List<shipping_pick_detail>();

        var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };

        Expression<Func<shipping_pick_detail, bool>> predicate = null;
        if (pickIds?.Count > 0)
        {
            // With pickIds, only picks carrying one of those PICK_IDs are loaded, on top of the
            // positive-quantity and status rules.
            predicate = n => n.PICKED_QTY > default(int) && !invalidStatus.Contains(n.ORDER_STATUS_SC) && pickIds.Contains(n.PICK_ID);
        }
        else
        {
            predicate = n => n.PICKED_QTY > default(int) && !invalidStatus.Contains(n.ORDER_STATUS_SC);
        }

        // Loads the details through the detail filter and the picks through the chosen pick filter
        // into the local lists.
        shippingRelatedData.Fill(
            shippingOrderIds,
            new List<shipping_order>(),
            new List<shipping_process>(),
            new List<shipping_process_list>(),
            details,
            new List<shipping_trade_partner>(),
            new List<shipping_transport>(),
            null,
            null,
            null,
            picks,
            null,
            n => n.PICKED_QTY > default(int) && !invalidStatus.Contains(n.ORDER_STATUS_SC),
            predicate,
            null,
            null,
            null,
            null,
            null);
        // The call fails as a whole when no order has a picked detail.
        if (!details.Any())
        {
            throw new BusinessException("没有需要处理的订单数据");
        }

        var options = InitOptions();

        //按发货重做详情,避免数据不准确
        options.IsExecuteDetailTimestamp = false;

        options.ProhibitUpdateOrder = false;
        options.IsNoUsingSqlUpdatePick = true;
        // The caller's shipping condition is copied in, or null when no options are given.
        options.IsSendMessageEnableSequence = true;
        options.shippingCondition = shippingOrderOptions?.shippingCondition;
        InitProcess(shippingProc, options);


        // The details are cut down to those that match the loaded picks before the per-order
        // processes are built.
        var filterDetails = FilterDetailsByPicks(details, picks);
        var orderDetailActions = GetOrderDetailProcess(filterDetails);
        var sdhs = new List<shipping_detail_history>();
        var waveIds = new List<string>();

        // Commits are blocked once for the whole call. The single Commit comes after all orders
        // and serials, and any exception leaves the method with nothing committed by this code.
        UnitOfWorkWrap.ProhibitCommit();


        foreach (var process in orderDetailActions)
        {
            string shippingOrderId = process.OrderId;
            try
            {
                OrderProcessLockWrap(shippingOrderId, "自动发货", () =>
                {
                    List<decimal> lineIds = process.LineIds;
                    // Holds the history ids this call has already produced for earlier orders in
                    // the loop.
                    var shippingHistoryIds = sdhs.Select(h => h.SHIPPING_HISTORY_ID).ToList();
                    // The cache is set to no-tracking whenever the unit of work commits in
                    // detached mode.
                    shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                    // Reloads this order's lines. The other two filters keep records on those
                    // lines with SHIPPED_QTY above zero. With pickIds, both keep only those
                    // PICK_IDs. Without pickIds, the third filter also drops the history ids
                    // produced earlier in this call.
                    shippingRelatedData.Fill(new List<string> { shippingOrderId },
                        n => lineIds.Contains(n.LINE_ID),
                        n => lineIds.Contains(n.ORDER_LINE_ID.Value) && n.SHIPPED_QTY > default(int) && (pickIds == null || !pickIds.Any() ? true : pickIds.Contains(n.PICK_ID)),

                        //不能出库的出库记录,已经发货过了..
                        n => lineIds.Contains(n.ORDER_LINE_ID.Value) && n.SHIPPED_QTY > default(int) && (pickIds == null || !pickIds.Any() ? !shippingHistoryIds.Contains(n.SHIPPING_HISTORY_ID) : pickIds.Contains(n.PICK_ID))

                    );
                    // The lot attribute and inventory lot caches are filled into fresh empty lists
                    // before the order is registered.
                    shippingRelatedData.FillLotAttr(new List<lot_attribute>());
                    shippingRelatedData.FillInvLot(new List<inv_lot>());

                    shippingRelatedData.Register(shippingOrderId, null);
                    //缓存外部货主,省去每次查业务货主
                    if (shippingRelatedData.GetOrder() != null)
                    {
                        // Caches outbound SKU info for the SKU owner, falling back to OWNER_ID
                        // when SKU_OWNER_ID is null.
                        this.Unity.Resolve<CacheOwnerInfo>().CacheOutboundSkuInfos(shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, shippingRelatedData.GetDetailSkuIds());
                    }

                    if ((shippingRelatedData.GetOrder() != null))
                    {
                        UnitOfWorkWrap.Trackings(shippingRelatedData.GetDetails());
                        UnitOfWorkWrap.Trackings(shippingRelatedData.GetPicks());

                        TrackingOrder(shippingRelatedData);
                    }
                    else
                    {
                        // When the order is missing, nothing is attached and the cache is left in
                        // no-tracking mode.
                        shippingRelatedData.IsNoTracking = true;

                    }
                    shippingProc.SetProcessData(shippingRelatedData.GetPicks());

                    shippingProc.Exceute(shippingOrderId);
                    // The histories and the wave id are collected for the serial step, the
                    // additional hook and UpdateWave.
                    sdhs.AddRange(shippingProc.Histories);
                    waveIds.Add(shippingProc.Order.WAVE_ID);
                });
            }
            finally
            {
                ResetOrderProcessLockWrap();
            }
        }

        var serialService = this.Unity.Resolve<SerialServiceNew>();
        // Inventory serial status is checked unless the options turn it off; with no options the
        // check stays on.
        serialService.SetIsNotCheckInvSerialStatus(shippingOrderOptions?.IsNotCheckInvSerialStatus ?? false);
        // Waiting histories are grouped by owner and SKU, and the serial service is re-initialised
        // for each group before it ships that group's serials.
        foreach (var serialGroup in serialService.GetOrderWaitingShippingHistories(shippingOrderIds).GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
        {
            serialService.Init(serialGroup.Key.OWNER_ID, serialGroup.Key.SKU_ID, null);
            serialService.SetProcessData(serialGroup.Cast<IShippingSerialDetail>().ToList());
            serialService.Shipping();
        }

        // The hook runs once on every history from this call, before the single commit.
        additionalProcess?.Exceute(sdhs);
        AppServiceCommon.Commit(this);
        UpdateWave(waveIds);
    }
    }
}
