/*
 * Ships outbound orders in two ways. ExecuteShippingWholeOrder takes one lock over all given
 * orders and loads picked rows of orders that are not cancelled or closed into a shared
 * related-data cache. It then commits each order separately and reports success or failure per
 * order. ShippingByOrderIds locks one order at a time, gathers the shipping histories of all
 * orders, ships serial numbers per owner and SKU, and commits once at the end. Both configure a
 * ShippingProcessor through InitOptions and InitProcess, track each order's details, picks and
 * order, run the processor, then update the waves touched.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ShippingSerialDetail;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ApplicationService;

/// <summary>
/// Relies on the base class for the unit-of-work wrapper, option and process setup, lock wrappers,
/// TrackingOrder and wave updating. Processors given through the setters take part only in runs
/// made after they are set.
/// </summary>
public class ShippingAppService : ShippingOrderAppService
{
    #region 发货处理
    public ShippingAppService(Quantum.Framework.IWmsWorkContext Unity,
        Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork,
        EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        : base(Unity, unitOfWork, unitOfWorkWrap)
    {

    }
    private IGenerateShippingPickDetailProcess shippingPickGenerateProcess;

    /// <summary>
    /// 设置整单发货详情生成方式
    /// </summary>
    /// <param name="shippingPickGenerateProcess"></param>
    public void SetGenerateProcess(IGenerateShippingPickDetailProcess shippingPickGenerateProcess)
    {
        this.shippingPickGenerateProcess = shippingPickGenerateProcess;
    }

    private IGenerateShippingHistoryDetailProcess generateProcess;
    /// <summary>
    /// Runs on the produced shipping histories just before commit in both shipping methods; when
    /// null it is skipped.
    /// </summary>
    private IDataProcessor<shipping_detail_history> additionalProcess;
    private IDataProcessor<shipping_detail_history> cancelShippingPreProcess;
    private ICommandProcessor preProcess;

    public void SetAdditionalProcess(IDataProcessor<shipping_detail_history> additionalProcess)
    {
        this.additionalProcess = additionalProcess;
    }  

    public void SetCancelShippingPreProcess(IDataProcessor<shipping_detail_history> cancelShippingPreProcess)
    {
        this.cancelShippingPreProcess = cancelShippingPreProcess;
    }

    /// <summary>
    /// 整单发货
    /// </summary>
    /// <param name="shippingOrderIds"></param>
    /// <returns></returns>
    public List<SyncResult> ExecuteShippingWholeOrder(List<string> shippingOrderIds,
      WholeOrderBatchProcess batchProcess)
    {

        MarkOrderCancelFlagByCencelRecord(shippingOrderIds);

        UnitOfWorkWrap.UsingNewTracking();
        // A single lock covers every order in the call, and lockManager is checked after each
        // order so that an expired lock stops further processing.
        return OrderProcessLockWrap(shippingOrderIds, (FunctionStatusProxyService.QuantumLockManagerProxy lockManager) =>

        {
            Stopwatch sw = new Stopwatch();
            sw.Start();
            LogEx.LogInfo($"出库单{shippingOrderIds.First()}ShippingWholeOrder发货开始");
            List<SyncResult> results = new List<SyncResult>();

            var repo = this.Unity.Resolve<CrudRepositoryBase>();
            //预处理整单发货发货数据
            var shippingProc = this.Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
            shippingProc.NewLastestWholeShipped();

            var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };

            var details = new List<shipping_order_detail>();
            var picks = new List<shipping_pick_detail>();

            if (batchProcess.LargeLineBatchDealData != null)
            {
                ((ShippingOrderRelatedData)shippingRelatedData).Register((shipping_order)null);
            }

            // Picks with no picked quantity, or belonging to cancelled or closed orders, are
            // excluded by the predicate passed here; details and picks are the lists filled for
            // use below.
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

            // With no eligible pick across all orders the list comes back empty, so the caller
            // gets no entry at all for these orders rather than failure entries.
            if (!picks.Any())
            {
                return results;
            }

            PrepareCacheData(picks, false);
            var options = InitOptions();
            options.IsDealWhloleDetail = true;
            options.IsNewSendMessage = true;
            options.IsNoUsingSqlUpdatePick = true;
            options.IsUpdateOrderNotBySql = true;
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            // Batch mode is on only when batch data is supplied, and the loop turns it off once an
            // order's remaining lines fit in one batch.
            options.IsBatchDealDetail = batchProcess.LargeLineBatchDealData != null;
            InitProcess(shippingProc, options);


            var orderDetailActions = GetOrderDetailProcess(picks);
            // Either source alone is enough to switch the whole run to detached commits.
            var sdHasAnyPickByOrder = batchProcess.HasLargeLineCountData || IsOrderNeedDetached(orderDetailActions);
            //批量处理线数据,有批量处理数据或者需要分片处理的数据,托管,及时保存事务,避免事务过长

            UnitOfWorkWrap.SetDetachedCommitted(sdHasAnyPickByOrder);


            foreach (var process in orderDetailActions)
            {

                // Commit is prohibited at the start of each order, and the only commit is the
                // explicit one after the order succeeds; a failed order goes to Reset in the catch
                // instead.
                UnitOfWorkWrap.ProhibitCommit();
                var shippingOrderId = process.OrderId;
                try
                {
                    var processLineIds = process.LineIds;
                    shippingRelatedData.Register(shippingOrderId, null);
                    List<shipping_pick_detail> orderPicks = null;
                    // For an order missing from the cache nothing is tracked and orderPicks stays
                    // null when handed to the processor.
                    if (shippingRelatedData.GetOrder() != null)
                    {
                        orderPicks = shippingRelatedData.GetPicks();
                        if (batchProcess.LargeLineBatchDealData != null)
                        {
                            //按批次限制获取线数据
                            if (processLineIds.Count > batchProcess.LargeLineBatchDealData.BatchDealLimit)
                            {
                                // Example: 250 line ids with a limit of 100 keep the 100 lowest
                                // line ids and cut picks to those lines, leaving the other 150
                                // unprocessed in this call; with 80 lines the else branch marks
                                // the batch completed.
                                processLineIds = processLineIds.OrderBy(n => n).Take(batchProcess.LargeLineBatchDealData.BatchDealLimit).ToList();
                                orderPicks = orderPicks.Where(n => processLineIds.Contains(n.ORDER_LINE_ID.Value)).ToList();
                            }
                            else
                            {
                                batchProcess.LargeLineBatchDealData.IsBatchDealCompleted = true;//结束标记
                                options.IsBatchDealDetail = false;
                            }
                        }

                        // Only details of the lines chosen for this pass are tracked, so they
                        // match the picks given to the processor.
                        var currentDetails = shippingRelatedData.GetDetails().Where(n => processLineIds.Contains(n.LINE_ID)).ToList();
                        UnitOfWorkWrap.Trackings(currentDetails);
                        UnitOfWorkWrap.Trackings(orderPicks);
                        TrackingOrder(shippingRelatedData);
                    }
                    shippingProc.SetProcessData(orderPicks);
                    shippingProc.Exceute(shippingOrderId);


                    additionalProcess?.Exceute(shippingProc.Histories);
                    // Checked after processing but before commit, so work done under an expired
                    // lock goes through the catch and Reset rather than being committed.
                    if (lockManager.IsExpired)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("锁定超时,请重试");
                    }
                    AppServiceCommon.Commit(this, null);
                    results.Add(new SyncResult() { IS_OK = "Y", ShippingOrderId = shippingOrderId });
                    // Waves are recorded only for orders that reached this point; a failure jumps
                    // to the catch first. UpdateWave uses them after the loop.
                    AddWaveId(shippingProc.Order.WAVE_ID);

                }
                catch (Exception ex)
                {
                    UnitOfWorkWrap.Reset();
                    // The error is reported in the result and the loop moves on to the next order.
                    results.Add(new SyncResult() { IS_OK = "N", ShippingOrderId = shippingOrderId, ERROR_MSG = ex.Message });

                    LogEx.LogInfo($"整单发货错误[{shippingOrderId}]");
                    LogEx.LogError(ex);

                }
                // Also stops the loop after a failed order; orders not yet reached get no result
                // entry.
                if (lockManager.IsExpired)
                {
                    break;
                }

            }

            // Event log sending runs through RunAsync with its own task context and is not awaited
            // here, so the results are returned without waiting for it.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), (taskUnity) =>
            {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity, null);
            });
            UpdateWave(WaveIds);
            LogEx.LogInfo($"出库单{shippingOrderIds.First()}ShippingWholeOrder发货耗时【{sw.ElapsedMilliseconds}】");
            return results;
        });

    }

    public void SetGenerateProcess(IGenerateShippingHistoryDetailProcess generateProcess)
    {
        this.generateProcess = generateProcess;
    }

    /// <summary>
    /// Throws a business exception when the dictionary has no entries.
    /// </summary>
    private void CheckHasPicks(Dictionary<shipping_pick_detail, decimal> picks)
    {
        if (!picks.Any())
        {
            throw new BusinessException(C.R("没有需要发货的拣货数据,请检查!"));
        }
    }

    /// <summary>
    /// 根据物流托/工作量筛选出库单详情数据
    /// </summary>
    /// <param name="details"></param>
    /// <param name="picks"></param>
    /// <returns></returns>
    private List<shipping_order_detail> FilterDetailsByPicks(List<shipping_order_detail> details, List<shipping_pick_detail> picks)
    {
        // With null or empty picks the details are returned unchanged.
        if (picks != null && picks.Any())
        {
            QueryModel queryModel = new QueryModel();
            foreach (var item in picks.GroupBy(p => p.SHIPPING_ORDER_ID).ToDictionary(k => k.Key, v => v.Select(p => p.ORDER_LINE_ID).Distinct().ToList()))
            {
                queryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(shipping_order_detail.SHIPPING_ORDER_ID),
                    Method = QueryMethod.Equal,
                    Value = item.Key,
                    OrGroup = "ORDER," + item.Key
                });
                queryModel.Items.Add(new ConditionItem
                {
                    Field = nameof(shipping_order_detail.LINE_ID),
                    Method = QueryMethod.StdIn,
                    Value = item.Value.ToArray(),
                    OrGroup = "ORDER," + item.Key
                });
            }
            // The dynamic query is applied in memory to the already loaded details through
            // AsQueryable.
            details = details.AsQueryable().Where(queryModel, "").ToList();
        }
        return details;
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
        // True only for a non-empty list; both null and empty pickIds fall to the general
        // predicate in the else branch.
        if (pickIds?.Count > 0)
        {
            predicate = n => n.PICKED_QTY > default(int) && !invalidStatus.Contains(n.ORDER_STATUS_SC) && pickIds.Contains(n.PICK_ID);
        }
        else
        {
            predicate = n => n.PICKED_QTY > default(int) && !invalidStatus.Contains(n.ORDER_STATUS_SC);
        }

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
        // Only missing details raise an error; if no eligible pick was found, FilterDetailsByPicks
        // returns all details unfiltered.
        if (!details.Any())
        {
            throw new BusinessException("没有需要处理的订单数据");
        }

        var options = InitOptions();

        //按发货重做详情,避免数据不准确
        options.IsExecuteDetailTimestamp = false;

        options.ProhibitUpdateOrder = false;
        options.IsNoUsingSqlUpdatePick = true;
        options.IsSendMessageEnableSequence = true;
        options.shippingCondition = shippingOrderOptions?.shippingCondition;
        InitProcess(shippingProc, options);


        // Keeps only lines that have an eligible pick, so per-order actions are built just for
        // those lines.
        var filterDetails = FilterDetailsByPicks(details, picks);
        var orderDetailActions = GetOrderDetailProcess(filterDetails);
        var sdhs = new List<shipping_detail_history>();
        var waveIds = new List<string>();

        // Commit is prohibited once for the whole loop, and the single commit comes after serial
        // shipping, so all orders are saved together.
        UnitOfWorkWrap.ProhibitCommit();


        // There is no catch here, so an exception from any order leaves the method and skips
        // serial shipping and the final commit.
        foreach (var process in orderDetailActions)
        {
            string shippingOrderId = process.OrderId;
            try
            {
                OrderProcessLockWrap(shippingOrderId, "自动发货", () =>
                {
                    List<decimal> lineIds = process.LineIds;
                    // History ids gathered from earlier orders in this call; when no pick ids are
                    // given, the third filter below excludes them so they are not loaded again.
                    var shippingHistoryIds = sdhs.Select(h => h.SHIPPING_HISTORY_ID).ToList();
                    // The cache loads untracked data while commits are detached.
                    shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                    shippingRelatedData.Fill(new List<string> { shippingOrderId },
                        n => lineIds.Contains(n.LINE_ID),
                        n => lineIds.Contains(n.ORDER_LINE_ID.Value) && n.SHIPPED_QTY > default(int) && (pickIds == null || !pickIds.Any() ? true : pickIds.Contains(n.PICK_ID)),

                        //不能出库的出库记录,已经发货过了..
                        n => lineIds.Contains(n.ORDER_LINE_ID.Value) && n.SHIPPED_QTY > default(int) && (pickIds == null || !pickIds.Any() ? !shippingHistoryIds.Contains(n.SHIPPING_HISTORY_ID) : pickIds.Contains(n.PICK_ID))

                    );
                    shippingRelatedData.FillLotAttr(new List<lot_attribute>());
                    shippingRelatedData.FillInvLot(new List<inv_lot>());

                    shippingRelatedData.Register(shippingOrderId, null);
                    //缓存外部货主,省去每次查业务货主
                    if (shippingRelatedData.GetOrder() != null)
                    {
                        // Uses SKU_OWNER_ID, falling back to OWNER_ID when it is null, and caches
                        // SKU info for all SKUs of the order's details at once.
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
                        // For an order missing from the cache nothing is tracked, and the
                        // processor still runs with whatever picks the cache returns.
                        shippingRelatedData.IsNoTracking = true;

                    }
                    shippingProc.SetProcessData(shippingRelatedData.GetPicks());

                    shippingProc.Exceute(shippingOrderId);
                    // Histories and wave ids accumulate across orders for the serial step, the
                    // additional processor, the single commit and the wave update after the loop.
                    sdhs.AddRange(shippingProc.Histories);
                    waveIds.Add(shippingProc.Order.WAVE_ID);
                });
            }
            finally
            {
                // Runs whether the order succeeded or threw, resetting per-order lock state before
                // the next order or before the exception leaves the method.
                ResetOrderProcessLockWrap();
            }
        }

        var serialService = this.Unity.Resolve<SerialServiceNew>();
        // Without options, inventory serial status is checked.
        serialService.SetIsNotCheckInvSerialStatus(shippingOrderOptions?.IsNotCheckInvSerialStatus ?? false);
        // Waiting histories of all requested orders are shipped per owner and SKU pair; Init must
        // run for each pair before its data is set and shipped.
        foreach (var serialGroup in serialService.GetOrderWaitingShippingHistories(shippingOrderIds).GroupBy(n => new { n.OWNER_ID, n.SKU_ID }))
        {
            serialService.Init(serialGroup.Key.OWNER_ID, serialGroup.Key.SKU_ID, null);
            serialService.SetProcessData(serialGroup.Cast<IShippingSerialDetail>().ToList());
            serialService.Shipping();
        }

        additionalProcess?.Exceute(sdhs);
        AppServiceCommon.Commit(this, null);
        UpdateWave(waveIds);
    }

    /// <summary>
    /// Shares the name of the data-processor setter above but takes an ICommandProcessor and stores
    /// it in preProcess, not additionalProcess.
    /// </summary>
    public void SetAdditionalProcess(ICommandProcessor preProcess)
    {
        this.preProcess = preProcess;
    }
    #endregion

    #region 生成整单发货的出库单详情

    private IGenerateShippingOrderProcess orderGenerateProcess;
    /// <summary>
    /// 设置整单发货详情生成方式
    /// </summary>
    /// <param name="orderDetailGenerateProcess"></param>
    public void SetGenerateProcess(IGenerateShippingOrderProcess orderDetailGenerateProcess)
    {
        orderGenerateProcess = orderDetailGenerateProcess;
    }

    private IGenerateBatchShippingOrderProcess batchOrderGenerateProcess;
    /// <summary>
    /// 设置整单发货详情生成方式
    /// </summary>
    /// <param name="batchOrderGenerateProcess"></param>
    public void SetGenerateProcess(IGenerateBatchShippingOrderProcess batchOrderGenerateProcess)
    {
        this.batchOrderGenerateProcess = batchOrderGenerateProcess;
    }


    #endregion
}

/// <summary>
/// Input for ExecuteShippingWholeOrder. HasLargeLineCountData is false both when the list is null
/// (the null count compares as false) and when it is empty. A non-null LargeLineBatchDealData turns
/// on batch mode, caps each order's lines at BatchDealLimit and receives IsBatchDealCompleted once
/// an order's remaining lines fit in one batch.
/// </summary>
public class WholeOrderBatchProcess
{
    /// <summary>
    /// 是否有大线数的出库发货数据
    /// </summary>
    public bool HasLargeLineCountData => LargeLineCountDatasByOrderId?.Count() > default(int);

    /// <summary>
    /// By出库订单+>>>线数量,区分不同订单
    /// </summary>
    public List<LargeLineCountBatchData> LargeLineCountDatasByOrderId { get; set; }

    /// <summary>
    /// 理论个数分隔批量处理,一次批量处理这么多,(而不是线从0-数量(总数),优先处理..)
    /// </summary>
    public LargeLineBatchDealData LargeLineBatchDealData { get; set; }
}
