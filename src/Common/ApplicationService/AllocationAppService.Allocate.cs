/*
 * Allocates stock to shipping order lines and cancels those allocations, in several modes: line by
 * line under per-SKU locks, whole orders with all SKUs locked first, kit (BOM) orders allocated
 * group by group and committed once, by hand for one SKU, and order by order in child containers.
 * Most entry points fill a CacheShippingOrderRelatedData with the order header, its process rows
 * and its open lines, then drive an AllocationProcessor by setting rule data, options and process
 * data and calling Exceute or Cancel. The batch modes hand query, chunk, batch-load and per-line
 * delegates to OrderProcessAsPossible. ManualAllocate, CreateDetailAndOneClickAllocate,
 * CancelAllocateBySku and CancelAllocate take their source data from the generate processes
 * installed by the setters, and commit through AppServiceCommon after ProhibitCommit. An open line
 * is one that is neither cancelled nor closed and whose ORDER_QTY exceeds ALLOCATED_QTY +
 * PICKED_QTY + SHIPPED_QTY.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Mapping;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using SCM.Common.Utility;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Const;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Offset;
using SCM.WMS7.DTO.Pda;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.FunctionConfig;
using FunctionConfig = SCM.WMS7.Service.Common.FunctionConfig;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateShippingOrderProcess;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ProcessHook;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Common.Udf;
using SCM.WMS7.Service.Common.Winning;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Sevice;
using SCM.WMS7.Sevice.CommonMethod;
using SCM.WMS7.Sevice.InboundRoom;
using SCM.WMS7.Sevice.OutboundRoom;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Common.HttpsClient;
using SCM.WMS7.Service.Common.Processor.WaveBom;
using SCM.WMS7.Service.Common.ProcessHook.OutboundProcessHook;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.Applications.Store;
using Quantum.FrameWorkCore.Location;
using Quantum.Rundaemon.DataExchange;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Cache;
using SCM.WMS7.Model.DynamicReport;
using SCM.WMS7.Model.InTask;
using SCM.WMS7.Sevice.CommonMethod.Rule;
using SCM.WMS7.Sevice.CommonMethod.Rule.AllocateRule;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.IocConfig.Mapper;
using SCM.WMS7.Service.Common.Processor.Sto;
using SCM.WMS7.Sevice.EFEx;
using SCM.WMS7.Service.Tools.TsRedis;
using SCM.WMS7.Sevice.Winning;
using SCM.Common.Utility.TimeUtility;
using SCM.WMS7.DTO.UserContext;
using MySqlConnector;
using SCM.WMS7.Service.Call;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Dto;
using SCM.WMS7.Service.Common.HttpsClient.Models;
using SCM.WMS7.Service.Common.HttpsClient.Services;
using SCM.WMS7.Service.Common.ServiceRemoveTest;
using SCM.WMS7.Service.Common.ShippingAllocate;
using Quantum.Framework;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.PreProcessor;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Error;
using SCM.WMS7.DTO.Validation;
using SCM.WMS7.Model.Error;
using SCM.WMS7.Service.Common.Processor.Response;
using SCM.WMS7.Service.Common.Processor.Validation;
using SCM.WMS7.Service.Common.ServiceScopeUnit;
using static SCM.WMS7.Service.Common.ShippingOrderActionOption;
using Quantum.FrameWorkCore.Configuration;
using SCM.WMS7.Model.Location;
using SCM.WMS7.Sevice.CommonMethod.Location;
using SCM.WMS7.Sevice.CommonMethod.Rule.AllocateRule.AllocatePriority;
using Quantum.FrameWorkCore.HttpHelper;
using SCM.WMS7.Model.Sql;
using SCM.WMS7.Service.Common.FunctionExtension;
using SCM.WMS7.Service.Common.OutboundTask.Allocating;
using SCM.WMS7.Service.Common.ShippingOrderEvent;
using SCM.WMS7.Service.Common.Winning.InventorySuites;
using SCM.WMS7.DTO.Winning;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Holds optional pluggable steps (generate, cancel-generate, pre-process, additional and
    /// lot-number processes) that the setters install and that the entry points read when they run.
    /// </summary>
    public class AllocationAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Repository resolved once in the constructor; it serves the direct reads that the
        /// related-data cache does not load: detail lots, the highest pick SEQ_NO, BOM rows and the
        /// detail projection in IsNewAllocateRule.
        /// </summary>
        private CrudRepositoryBase _repo;
        private ICustomizeCanCelPickProcess customizeCanCelPickProcess;

        /// <summary>
        /// When set, it supplies the allocation source data. AutoAllocateAsPossible uses it in
        /// place of the line's remaining quantity, ManualAllocate installs a SKU default when it is
        /// null, and CreateDetailAndOneClickAllocate reads it directly, so it must be set by then.
        /// </summary>
        private IGenerateShippingAllocateDetailProcess generateProcess;
        /// <summary>
        /// Source of the pick rows to cancel, each with a decimal value, for CancelAllocateBySku
        /// and CancelAllocate; both read it directly, so it must be set before either is called.
        /// </summary>
        private IGenerateShippingPickDetailProcess generateCancelProcess;
        /// <summary>
        /// Optional step that runs after every order's Cancel in CancelAllocateBySku and
        /// CancelAllocate and before their commit; it receives the whole pick dictionary as Data
        /// and the pick keys as its argument.
        /// </summary>
        private IPickAdditionProcess cancelAdditionalProcess;
        /// <summary>Runs after a cancel, before its commit (set by SetCustomeCancelUpdateLotNumProcess).</summary>
        private ICommandProcessor customeCancelUpdateLotNumProcess;
        public void SetCustomeCancelUpdateLotNumProcess(ICommandProcessor process) => customeCancelUpdateLotNumProcess = process;
        /// <summary>
        /// Optional step. AutoAllocateAsPossible runs it at the end of every non-empty batch load,
        /// while CancelAllocateBySku, CreateDetailAndOneClickAllocate and CancelAllocate run it
        /// once before processing.
        /// </summary>
        private ICommandProcessor preProcess;
        private AllocationProcessor allocationProcessor;
        /// <summary>
        /// Resolved from Unity on first read and then kept on this instance; only
        /// CreateDetailAndOneClickAllocate reads it here, and the other entry points call
        /// Unity.Resolve themselves.
        /// </summary>
        public AllocationProcessor AllocationProcessor
        {
            get
            {
                if (allocationProcessor == null)
                {
                    allocationProcessor = Unity.Resolve<AllocationProcessor>();
                }
                return allocationProcessor;
            }
        }

        public void SetCustomizeCanCelPickProcess(ICustomizeCanCelPickProcess customizeCanCelPickProcess)
        {
            this.customizeCanCelPickProcess = customizeCanCelPickProcess;
        }

        /// <summary>
        /// Passes the container and both unit-of-work wrappers to the base service, then resolves
        /// the repository used by the direct queries.
        /// </summary>
        public AllocationAppService(IWmsWorkContext Unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
            : base(Unity, unitOfWork, unitOfWorkWrap)
        {
            _repo = Unity.Resolve<CrudRepositoryBase>();
        }

        /// <summary>
        /// 订单批量分配
        /// </summary>
        public List<SyncResult> AutoAllocateAsPossible(string shippingOrderId,
            List<decimal> lineIds = null,
            ShippingOrderAllocationOptions allocationOptions = null,
            IOutboundProcessorHook hook = null)
        {
            // Allocates one order line by line. If any open line carries a BOM_SKU, the whole
            // order goes to kit allocation. Otherwise each open line is processed under its own
            // SKU lock and gets its remaining quantity, or the generate process's data, as its
            // source. Returns the SyncResult list from OrderProcessAsPossible, or a single "N"
            // result when the selected lines include kit lines.
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            allocationProc.SetRuleData(Unity.Resolve<CacheRuleInfo>());
            allocationProc.SetDetailHook(hook);
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Lines in either status are never allocated; the same status check appears again in
            // the line-id query below.
            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            // Loads the header, the process rows and only the order's open lines. For example,
            // ORDER_QTY 10 with 3 allocated, 2 picked and 1 shipped passes (10 > 6), while 10 with
            // 6 allocated and 4 picked does not (10 > 10 is false).
            shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(),
                detailFilter: x => x.SHIPPING_ORDER_ID == shippingOrderId
                && x.ORDER_QTY > x.ALLOCATED_QTY + x.PICKED_QTY + x.SHIPPED_QTY && !invalidStatus.Contains(x.ORDER_STATUS_SC));
            shippingRelatedData.Register(shippingOrderId);

            // A partial selection must not include kit lines. Such a request fails with an "N"
            // result that points the user to whole-order allocation, and nothing is allocated.
            if (lineIds != null)
            {
                List<SCM.WMS7.Model.Models.shipping_order_detail> details =
                    shippingRelatedData.GetDetails(lineIds);
                if (details.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)))
                {
                    return new List<SyncResult>()
                            {
                                new SyncResult(){ IS_OK = "N",DATA_ID = shippingOrderId,ERROR_MSG = "存在成套信息，请使用整单分配！"}
                            };
                }
            }

            // Any open kit line sends the whole order through AutoSuitllocateAsPossible, grouped
            // by BOM_SKU. This happens even when lineIds was given and none of its lines was a kit
            // line.
            var details1 = shippingRelatedData.GetDetails();
            if (details1.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)))
            {
                return AutoSuitllocateAsPossible(shippingOrderId, "BOM_SKU");
            }
            // Line ids to process: the order's open lines, narrowed by lineIds when it is given.
            Func<List<decimal>> queryDataFunc = () =>
            {
                return GetDetailProcessLineIds(x => x.SHIPPING_ORDER_ID == shippingOrderId
                     && x.ORDER_QTY > x.ALLOCATED_QTY + x.PICKED_QTY + x.SHIPPED_QTY && !invalidStatus.Contains(x.ORDER_STATUS_SC), lineIds);
            };
            // Groups the loaded details by LINE_ID, so each line is handed to processFunc as one
            // unit.
            Func<IEnumerable<IGrouping<decimal, SCM.WMS7.Model.Models.shipping_order_detail>>> chunkDataFunc = () =>
            {
                return shippingRelatedData.GetDetails().GroupBy(n => n.LINE_ID);
            };
            // Loads one batch. It refills only the batch's lines by LINE_ID, warms the owner's
            // outbound-SKU and allocate-rule caches for the batch's distinct SKUs, and seeds the
            // related data with the lines' detail lots and the order's highest existing pick
            // SEQ_NO.
            Action<BatchProcess<decimal>> queryBatchDataFunc = (batchProcess) =>
            {
                var orderLineIds = batchProcess.GetProcessData();
                shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, new List<shipping_order_detail>(),
                    detailFilter: n => orderLineIds.Contains(n.LINE_ID));
                shippingRelatedData.Register(shippingOrderId);
                var batchDetails = shippingRelatedData.GetDetails();
                // An empty batch returns early, so no caching is done for it and preProcess does
                // not run.
                if (batchDetails.Count == 0)
                {
                    return;
                }
                var batchSkuIds = batchDetails.Select(n => n.SKU_ID).Distinct().ToArray();
                if (shippingRelatedData.GetOrder() != null)
                {
                    var cacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
                    var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
                    // The SKU owner keys both caches, and the order owner is used when
                    // SKU_OWNER_ID is null.
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(cacheOwnerInfo, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, batchSkuIds);
                    CacheOwnerInfoExtensions.CacheAllocateRuleInfo(cacheOwnerInfo, cacheRuleInfo, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, batchSkuIds);
                    // Highest pick SEQ_NO per order, with a null maximum read as 0. The dictionary
                    // holds at most this order's key, and no key when the order has no picks yet.
                    var pickMaxSeqNoMap = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                        .GroupBy(n => n.SHIPPING_ORDER_ID)
                        .Select(n => new
                        {
                            SHIPPING_ORDER_ID = n.Key,
                            SEQ_NO = n.Max(m => m.SEQ_NO)
                        }).ToList()
                        .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
                    shippingRelatedData.InitData(detailLots: _repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID)),
                        pickMaxSeqNoMap: pickMaxSeqNoMap);
                }

                // preProcess runs after each batch load, once the batch's lines and lots are in
                // the related data.
                if (preProcess != null)
                {
                    preProcess.Exceute();
                }
            };
            // Processes one line. data holds the details grouped under one LINE_ID, and only the
            // first one is used.
            Func<List<shipping_order_detail>, decimal> processFunc = (data) =>
            {
                var order = data.First();
                // Takes the "AutoAllocate" lock for this owner and SKU with one retry and an
                // expiry of 3000. The lock is held until the using block ends, after the
                // allocation.
                using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", order.SKU_OWNER_ID, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, order.SKU_ID))
                {
                    skuLock.SetExpireTime(3000);
                    skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    skuLock.Lock();
                    // The line is tracked by the unit of work before the processor changes it.
                    UnitOfWorkWrap.Tracking(order);
                    Dictionary<decimal, decimal?> orderLineMap = new Dictionary<decimal, decimal?>();
                    // Remaining quantity of the line. For example, 10 ordered, 3 allocated, 2
                    // picked and 1 shipped gives 10 - 3 - 2 - 1 = 4.
                    orderLineMap.Add(order.LINE_ID, order.ORDER_QTY - order.ALLOCATED_QTY - order.PICKED_QTY - order.SHIPPED_QTY);
                    // Options are rebuilt for every line: extended first with the caller's
                    // options, then with the processor's current ones. Recording of already
                    // allocated inventories is always switched on.
                    var lineOptions = new ShippingOrderAllocationOptions();
                    if (allocationOptions != null)
                    {
                        lineOptions.Extend(allocationOptions);
                    }
                    lineOptions.Extend(allocationProc.Options);
                    lineOptions.IsRecordAlreadyAllocateInvs = true;
                    allocationProc.SetOptions(lineOptions);
                    // A generate process replaces the remaining-quantity map as source data. If it
                    // also implements ILineDataProvider, it is pointed at this line before its
                    // data is read.
                    if (generateProcess != null)
                    {
                        if (generateProcess is ILineDataProvider)
                        {
                            (generateProcess as ILineDataProvider).SetLineId(order.LINE_ID);
                        }
                        var sourceData = generateProcess.GetProcessData();
                        allocationProc.SetProcessData(sourceData);
                    }
                    else
                    {
                        allocationProc.SetProcessData(orderLineMap);
                    }
                    allocationProc.Exceute(shippingOrderId);
                    return allocationProc.TotalAllocatedQty;
                }
            };
            // The whole-order flag is true only when no lines were selected and the options are
            // absent or ask for whole-order processing. The last argument is false, where the
            // other whole-order modes pass skipChildProcess.
            return OrderProcessAsPossible(shippingOrderId, "自动分配", queryDataFunc, chunkDataFunc,
                queryBatchDataFunc, processFunc, allocationProc, lineIds == null && (allocationOptions == null || allocationOptions.isWholeOrderProcess), false);
        }

        /// <summary>
        /// Allocates every open line of one order with all its SKUs locked first and partial
        /// allocation off. The header is not updated per line (ProhibitUpdateOrder), and
        /// BeforeUpdateOrderFunc is set to track the header and the process rows.
        /// </summary>
        public List<SyncResult> AutoAllocateAsOneCommit(string shippingOrderId,
           List<decimal> lineIds = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            allocationProc.SetRuleData(Unity.Resolve<CacheRuleInfo>());
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(),
                detailFilter: x => x.SHIPPING_ORDER_ID == shippingOrderId
                        && x.ORDER_QTY > x.ALLOCATED_QTY + x.PICKED_QTY + x.SHIPPED_QTY && !invalidStatus.Contains(x.ORDER_STATUS_SC));
            shippingRelatedData.Register(shippingOrderId);
            // Applies the same kit guards as AutoAllocateAsPossible: a partial selection that
            // includes kit lines fails, and any open kit line diverts the order to
            // AutoSuitllocateAsPossible.
            if (lineIds != null)
            {
                List<SCM.WMS7.Model.Models.shipping_order_detail> details =
                    shippingRelatedData.GetDetails(lineIds);
                if (details.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)))
                {
                    return new List<SyncResult>()
                            {
                                new SyncResult(){ IS_OK = "N",DATA_ID = shippingOrderId,ERROR_MSG = "存在成套信息，请使用整单分配！"}
                            };
                }
            }

            var details1 = shippingRelatedData.GetDetails();
            if (details1.Any(a => !string.IsNullOrWhiteSpace(a.BOM_SKU)))
            {
                return AutoSuitllocateAsPossible(shippingOrderId, "BOM_SKU");
            }
            {
                var details = shippingRelatedData.GetDetails();
                // With no open lines the call throws a business exception instead of returning an
                // empty result.
                if (!details.Any())
                {
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("无需要处理的数据");
                }
                // (count - 1) / 50 + 1 is the number of 50-line chunks, and the flag turns on
                // above 50 chunks. So 2500 lines give 49 + 1 = 50 (false) and 2501 lines give 50 +
                // 1 = 51 (true).
                var skipChildProcess = (details.Count - 1) / 50 + 1 > 50;
                allocationProc.BeforeUpdateOrderFunc = () =>
                {
                    UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrder());
                    UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrderProcess());
                    UnitOfWorkWrap.Trackings(shippingRelatedData.GetAllProcess());
                };
                SetIsRefreshOrder(false);
                // Every SKU lock below uses this first line's owner, with the order owner as the
                // fallback.
                var skuOwnerId = details.First().SKU_OWNER_ID ?? details.First().OWNER_ID;
                Func<List<decimal>> queryDataFunc = () =>
                {
                    return GetDetailProcessLineIds(x => x.SHIPPING_ORDER_ID == shippingOrderId
                        && x.ORDER_QTY > x.ALLOCATED_QTY + x.PICKED_QTY + x.SHIPPED_QTY && !invalidStatus.Contains(x.ORDER_STATUS_SC), lineIds);
                };
                Func<IEnumerable<IGrouping<decimal, SCM.WMS7.Model.Models.shipping_order_detail>>> chunkDataFunc = () =>
                {
                    return shippingRelatedData.GetDetails().GroupBy(n => n.LINE_ID);
                };
                // Same batch load as in AutoAllocateAsPossible, but without the preProcess step.
                Action<BatchProcess<decimal>> queryBatchDataFunc = (batchProcess) =>
                {
                    var orderLineIds = batchProcess.GetProcessData();
                    shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                    shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, new List<shipping_order_detail>(),
                        detailFilter: n => orderLineIds.Contains(n.LINE_ID));
                    shippingRelatedData.Register(shippingOrderId);
                    var batchDetails = shippingRelatedData.GetDetails();
                    if (batchDetails.Count == 0)
                    {
                        return;
                    }
                    var batchSkuIds = batchDetails.Select(n => n.SKU_ID).Distinct().ToArray();
                    if (shippingRelatedData.GetOrder() != null)
                    {
                        var cacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
                        var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
                        CacheOwnerInfoExtensions.CacheOutboundSkuInfos(cacheOwnerInfo, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, batchSkuIds);
                        CacheOwnerInfoExtensions.CacheAllocateRuleInfo(cacheOwnerInfo, cacheRuleInfo, shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, batchSkuIds);
                        var pickMaxSeqNoMap = _repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                            .GroupBy(n => n.SHIPPING_ORDER_ID)
                            .Select(n => new
                            {
                                SHIPPING_ORDER_ID = n.Key,
                                SEQ_NO = n.Max(m => m.SEQ_NO)
                            }).ToList()
                            .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
                        shippingRelatedData.InitData(detailLots: _repo.GetByQuery<shipping_detail_lot>(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID)),
                            pickMaxSeqNoMap: pickMaxSeqNoMap);
                    }
                };
                // Per line, the processor gets freshly built options: no partial allocation, no
                // detail reload, no header update, detail timestamps on, stockup calculation on
                // and recording on. Its source is the line's full remaining quantity.
                Func<List<shipping_order_detail>, decimal> processFunc = (data) =>
                {
                    var order = data.First();
                    allocationProc.SetOptions(new ShippingOrderAllocationOptions()
                    {
                        AllowPartAllocation = false,
                        IsNotReloadDetail = true,
                        ProhibitUpdateOrder = true,
                        IsExecuteDetailTimestamp = true,
                        IsAutoCalcHasStockup = true,
                        IsRecordAlreadyAllocateInvs = true,
                    });
                    UnitOfWorkWrap.Tracking(order);
                    Dictionary<decimal, decimal?> orderLineMap = new Dictionary<decimal, decimal?>();

                    orderLineMap.Add(order.LINE_ID, order.ORDER_QTY - order.ALLOCATED_QTY - order.PICKED_QTY - order.SHIPPED_QTY);
                    allocationProc.SetProcessData(orderLineMap);
                    allocationProc.Exceute(shippingOrderId);
                    return allocationProc.TotalAllocatedQty;
                };

                // One lock object is re-initialised and locked, with NoWait, for each SKU of the
                // order before OrderProcessAsPossible runs. All of this happens inside the single
                // using block.
                using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null))
                {
                    skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var item in shippingRelatedData.GetDetailSkuIds())
                    {
                        skuLock.Init(skuOwnerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, item);
                        skuLock.Lock();
                    }
                    result.AddRange(OrderProcessAsPossible(shippingOrderId, "自动分配", queryDataFunc, chunkDataFunc,
                        queryBatchDataFunc, processFunc, allocationProc, true, skipChildProcess));
                }
            }
            return result;
        }

        /// <summary>
        ///     自动成套
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="suitType"></param>
        /// <returns></returns>
        public List<SyncResult> AutoSuitllocateAsPossible(string shippingOrderId, string suitType)
        {
            // Allocates a kit order group by group inside one commit. It first takes the
            // order-level lock and checks the manual-processing counter, then allocates each group
            // of details with header updates off. It updates the header once from the summed
            // quantity and commits once. Any exception is logged and returned as one "N" result,
            // and success returns one "Y" result.
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            var logName = "自动分配";
            allocationProc.SetRuleData(Unity.Resolve<CacheRuleInfo>());

            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Loads only the header and the process rows; the details that are grouped come from
            // GroupDetails.
            shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>());
            try
            {
                // The "ShippingOrderProcessing" lock for this order is held for the whole kit
                // allocation with an expiry of 1800000. The description cache entry written next
                // uses the lock's ExpireSecondTime.
                using (FunctionStatusProxyService.QuantumLockManagerProxy creatOrder = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId))
                {
                    creatOrder.SetExpireTime(1800000);
                    creatOrder.SetWhId(CommonMethod.GetWhGid(Unity));
                    creatOrder.Lock();
                    var cacheManager = Unity.Resolve<CacheManagerEx>();
                    cacheManager.Set(new[] { "ShippingOrderProcessingDescr", shippingOrderId }, logName, creatOrder.ExpireSecondTime);
                    // Checks the order's "ShippingOrderManualProcessing" counter through
                    // MakesureNoUsing with one retry. This is the counter that ManualAllocate,
                    // CancelAllocateBySku, CreateDetailAndOneClickAllocate and CancelAllocate
                    // increment. The operator description read from cache is attached first.
                    using (var cache = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                    {
                        cache.SetWhId(CommonMethod.GetWhGid(Unity));
                        cache.SetOperatorDescr(cacheManager.Get<string>(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }));
                        cache.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        // Commits are held at the unit of work and at the processor, with batch
                        // commit on. The only commit here is AppServiceCommon.Commit after the
                        // loop, so an exception in any group leaves nothing committed by this
                        // method.
                        UnitOfWorkWrap.ProhibitCommit();
                        allocationProc.DisabledAutoCommit();
                        allocationProc.SetOptions(new ShippingOrderAllocationOptions()
                        {
                            IsNotReloadDetail = true,
                            ProhibitUpdateOrder = true,
                            IsBatchCommit = true,
                        });
                        var groupDetails = GroupDetails(suitType);
                        decimal totalAllocatedQty = 0;
                        foreach (var process in groupDetails)
                        {
                            using (var skuKeyLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, process.Key))
                            {
                                skuKeyLock.SetExpireTime(3000);
                                skuKeyLock.SetWhId(CommonMethod.GetWhGid(Unity));
                                skuKeyLock.Lock();
                            }
                            // Each group becomes the related data's detail set, with no line-id
                            // data, before Exceute. The group's allocated quantity is then added
                            // to the running total.
                            shippingRelatedData.Register(shippingOrderId);
                            shippingRelatedData.InitData(details: process.ToList());
                            allocationProc.SetRelatedData(shippingRelatedData);
                            allocationProc.SetLineIdData(null);
                            allocationProc.Exceute(shippingOrderId);
                            totalAllocatedQty += allocationProc.TotalAllocatedQty;
                        }
                        // The header is updated once from the total, because per-group header
                        // updates were prohibited. The wave is refreshed only when the order has a
                        // WAVE_ID.
                        allocationProc.ResetToUpdateOrder(totalAllocatedQty);
                        allocationProc.UpdateOrder();
                        if (!string.IsNullOrEmpty(shippingRelatedData.GetOrder().WAVE_ID))
                        {
                            UpdateWave(shippingRelatedData.GetOrder());
                        }
                        AppServiceCommon.Commit(this);
                    }
                }
                return new List<SyncResult>() { new SyncResult() { IS_OK = "Y", DATA_ID = shippingOrderId } };
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                return new List<SyncResult>() { new SyncResult() { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = ex.Message } };
            }
        }
        /// <summary>
        /// Groups the current details by the field named in suitType. An unrecognised value groups
        /// them per LINE_ID, and every key is a string.
        /// </summary>
        private IEnumerable<IGrouping<string, shipping_order_detail>> GroupDetails(string suitType)
        {
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            IEnumerable<IGrouping<string, shipping_order_detail>> result = new List<IGrouping<string, shipping_order_detail>>();
            switch (suitType)
            {
                case "SKU_ID":
                    result = shippingRelatedData.GetDetails().GroupBy(g => g.SKU_ID);
                    break;
                case "LPN_ID":
                    result = shippingRelatedData.GetDetails().GroupBy(g => g.LPN_ID);
                    break;
                case "CASE_ID":
                    result = shippingRelatedData.GetDetails().GroupBy(g => g.CASE_ID);
                    break;
                case "LOC":
                    result = shippingRelatedData.GetDetails().GroupBy(g => g.LOC);
                    break;
                // Kit lines are reordered by their BOM: for each kit, the components in SEQ_NO
                // then COMPONENT_SKU_ID order pick out the matching lines, and lines without a kit
                // are appended last. For example, kit K with A (seq 1) and B (seq 2), and details
                // K/B, K/A and plain C, become K/A, K/B, C, grouped as K:[A,B] plus a group for C.
                case "BOM_SKU":
                    {
                        //处理套件的问题
                        var details = shippingRelatedData.GetDetails();
                        var newDetails = new List<shipping_order_detail>();

                        var bomSkus = details.Where(w => !string.IsNullOrEmpty(w.BOM_SKU)).Select(s => s.BOM_SKU).Distinct().ToList();
                        if (bomSkus.Any())
                        {
                            // Loads the bom_detail rows of all kits in one query, blocking on the
                            // async call.
                            var boms = _repo.GetByQueryAsync<bom_detail>(q => bomSkus.Contains(q.BOM_ID)).Result;
                            foreach (var item in bomSkus)
                            {
                                foreach (var bitem in boms.Where(w => w.BOM_ID == item)
                                    .OrderBy(a => a.SEQ_NO).ThenBy(t => t.COMPONENT_SKU_ID))
                                {
                                    // A kit line whose SKU is not a component row of its kit is
                                    // never copied into newDetails, so it drops out of the groups.
                                    // A component listed twice in a BOM copies its lines twice.
                                    newDetails.AddRange(details.Where(w => w.BOM_SKU == item && w.SKU_ID == bitem.COMPONENT_SKU_ID));
                                }
                            }
                            newDetails.AddRange(details.Where(w => string.IsNullOrEmpty(w.BOM_SKU)));//添加普通的商品
                            details = newDetails;
                        }
                        // Lines without a kit are grouped by their own BOM_SKU value, so null and
                        // empty values form separate groups.
                        result = details.GroupBy(g => g.BOM_SKU);
                        break;
                    }
                default:
                    result = shippingRelatedData.GetDetails().GroupBy(g => g.LINE_ID.ToString());
                    break;
            }

            return result;
        }

        /// <summary>
        ///  订单取消分配
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lineIds"></param>
        /// <param name="pickIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelAllocateAsPossible(string shippingOrderId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            // Cancels allocations of one order line by line. The line ids come from its pick rows
            // with ALLOCATED_QTY above zero, narrowed by lineIds and pickIds, and each line's
            // picks are passed to the processor's Cancel.
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            // The order's status and step follow all its lines, not only the lines cancelled (as CancelAllocate runs it).
            allocationProc.IsUsedNewUpdateOrder = true;
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>());
            Func<List<decimal>> queryDataFunc = () =>
            {
                return GetProcessLineIds<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId
                && x.ALLOCATED_QTY > (decimal)0, x => x.ORDER_LINE_ID.Value, lineIds, pickIds);
            };
            // Groups picks by ORDER_LINE_ID, so each chunk holds one order line's picks.
            Func<IEnumerable<IGrouping<decimal, shipping_pick_detail>>> chunkDataFunc = () =>
            {
                return shippingRelatedData.GetPicks().GroupBy(n => n.ORDER_LINE_ID.Value);
            };
            Action<BatchProcess<decimal>> queryBatchDataFunc = (batchProcess) =>
            {
                shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                var batchLineIds = batchProcess.GetProcessData();
                var orderLineIds = batchLineIds.Cast<decimal>().ToArray();
                System.Linq.Expressions.Expression<Func<shipping_pick_detail, bool>> pickWhereExp;
                // A non-empty pickIds loads only those picks. A null or empty list loads every
                // allocated pick of the batch's lines.
                if (pickIds != null && pickIds.Count != 0)
                {
                    pickWhereExp = n => batchLineIds.Contains(n.ORDER_LINE_ID.Value) && n.ALLOCATED_QTY > (decimal)0 &&
                                        pickIds.Contains(n.PICK_ID);
                }
                else
                {
                    pickWhereExp = n => batchLineIds.Contains(n.ORDER_LINE_ID.Value) && n.ALLOCATED_QTY > (decimal)0;
                }
                // Loads the batch's order lines by LINE_ID and their picks with the chosen filter.
                // It then caches the owner's outbound-SKU info for the detail SKUs when the header
                // is present.
                shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, new List<shipping_order_detail>(), null, null, null, null, null,
                    new List<shipping_pick_detail>(), null, n => orderLineIds.Contains(n.LINE_ID), pickWhereExp);
                shippingRelatedData.Register(shippingOrderId);
                if (shippingRelatedData.GetOrder() != null)
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(), shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, shippingRelatedData.GetDetailSkuIds());
            };
            Func<List<shipping_pick_detail>, decimal> processFunc = (data) =>
            {
                // Tracks the order line of the first pick (ORDER_LINE_ID, or 0 when it is null)
                // before Cancel changes its quantities.
                UnitOfWorkWrap.Tracking(shippingRelatedData.GetDetail(data.First().ORDER_LINE_ID.GetValueOrDefault()));
                allocationProc.SetProcessData(data);
                allocationProc.Cancel(shippingOrderId);
                return allocationProc.TotalAllocatedQty;
            };

            // Cancel passes false for both flags, where the whole-order allocation modes pass true
            // or skipChildProcess.
            return OrderProcessAsPossible(shippingOrderId, "取消分配", queryDataFunc, chunkDataFunc,
                queryBatchDataFunc, processFunc, allocationProc, false, false);
        }
        /// <summary>
        /// 整单分配
        /// </summary>
        /// <param name="orderIds"></param>
        /// <param name="allocationOptions"></param>
        /// <param name="detailFilter"></param>
        /// <returns></returns>
        public List<SyncResult> WholeOrderAllocate(List<string> orderIds,
          ShippingOrderAllocationOptions allocationOptions = null, DefaultLambdaExpression<shipping_order_detail> detailFilter = null)
        {
            // Allocates many orders whole. It loads all their open lines at once (or the lines
            // matching detailFilter), and reads detail lots and pick sequence numbers for all
            // orders with one query each. It warms the caches once, then runs
            // OrderProcessAsPossible order by order under per-SKU locks and concatenates the
            // results.
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
            allocationProc.SetRuleData(cacheRuleInfo);
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            List<SyncResult> result = new List<SyncResult>();
            var orderDetails = new List<shipping_order_detail>();
            var isNotTracking = false;
            // Without a caller filter, the open-line filter is used and isNotTracking becomes
            // true. That flag is passed where AutoAllocateAsOneCommit passes true, so a caller
            // filter turns it off.
            if (detailFilter == null)
            {
                var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                detailFilter = new DefaultLambdaExpression<shipping_order_detail>(n => n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                isNotTracking = true;
            }
            // Lines are loaded untracked; processFunc tracks each line just before its allocation.
            shippingRelatedData.IsNoTracking = true;
            shippingRelatedData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), orderDetails,
                new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), detailFilter: detailFilter.GetExpression());
            // Throws when no order in the list has a line that matches the filter.
            if (!orderDetails.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要处理的订单");
            }
            var detailLots = _repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            var pickMaxSeqNoMap = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new
                {
                    SHIPPING_ORDER_ID = n.Key,
                    SEQ_NO = n.Max(m => m.SEQ_NO)
                }).ToList()
                .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
            var processLineIds = orderDetails.Select(n => new { n.SHIPPING_ORDER_ID, n.LINE_ID }).ToList()
              .GroupBy(n => n.SHIPPING_ORDER_ID)
              .Select(n => new { SHIPPING_ORDER_ID = n.Key, PROCESS_LINE_ID_LIST = n.Select(m => m.LINE_ID).ToList() });
            // Counts the 100-line chunks of each order and sums them. For example, orders with
            // 250, 50 and 1 lines give 3 + 1 + 1 = 5, well below the 100 needed to set the flag.
            var skipChildProcess = processLineIds.Sum(n => (n.PROCESS_LINE_ID_LIST.Count - 1) / 100 + 1) > 100;
            allocationProc.BeforeUpdateOrderFunc = () =>
            {
                UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrder());
                UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrderProcess());
                UnitOfWorkWrap.Trackings(shippingRelatedData.GetAllProcess());
            };
            SetIsRefreshOrder(false);
            // The SKU list spans every order, but only the first line's owner keys the caches here
            // and the SKU locks below, for all orders.
            var orderDetail = orderDetails.Select(n => n.SKU_ID).Distinct().ToArray();
            var skuOwnerId = orderDetails.First().SKU_OWNER_ID ?? orderDetails.First().OWNER_ID;
            if (!string.IsNullOrEmpty(skuOwnerId))
            {
                var cacheOwnerInfo = Unity.Resolve<CacheOwnerInfo>();
                CacheOwnerInfoExtensions.CacheOutboundSkuInfos(cacheOwnerInfo, skuOwnerId, orderDetail);
                CacheOwnerInfoExtensions.CacheAllocateRuleInfo(cacheOwnerInfo, cacheRuleInfo, skuOwnerId, orderDetail);
            }
            // Each order gets its own delegates. Its line ids are fixed from the initial load
            // rather than queried again.
            foreach (var process in processLineIds)
            {
                var shippingOrderId = process.SHIPPING_ORDER_ID;
                Func<List<decimal>> queryDataFunc = () =>
                {
                    return process.PROCESS_LINE_ID_LIST;
                };
                Func<IEnumerable<IGrouping<decimal, SCM.WMS7.Model.Models.shipping_order_detail>>> chunkDataFunc = () =>
                {
                    return shippingRelatedData.GetDetails().GroupBy(n => n.LINE_ID);
                };
                Action<BatchProcess<decimal>> queryBatchDataFunc = (batchProcess) =>
                {
                    var orderLineIds = batchProcess.GetProcessData();
                    shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                    // Register narrows the order's details to the batch's lines, and the lots come
                    // from the list read earlier instead of a new query.
                    shippingRelatedData.Register(shippingOrderId,
                        n => orderLineIds.Contains(n.LINE_ID));
                    if (shippingRelatedData.GetDetails().Count == 0)
                    {
                        return;
                    }
                    shippingRelatedData.InitData(
                        detailLots: detailLots.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId && orderLineIds.Contains(n.LINE_ID)).ToList(),
                        pickMaxSeqNoMap: pickMaxSeqNoMap);
                };

                Func<List<shipping_order_detail>, decimal> processFunc = (data) =>
                {
                    var order = data.First();
                    // The caller's options object is changed in place by the flags below and
                    // reused for every line of every order.
                    var options = allocationOptions ?? new ShippingOrderAllocationOptions();
                    options.AllowPartAllocation = false;
                    options.IsNotReloadDetail = true;
                    options.ProhibitUpdateOrder = true;
                    options.IsExecuteDetailTimestamp = true;
                    options.IsAutoCalcHasStockup = true;
                    options.IsRecordAlreadyAllocateInvs = true;
                    allocationProc.SetOptions(options);
                    UnitOfWorkWrap.Tracking(order);
                    Dictionary<decimal, decimal?> orderLineMap = new Dictionary<decimal, decimal?>();
                    orderLineMap.Add(order.LINE_ID, order.ORDER_QTY - order.ALLOCATED_QTY - order.PICKED_QTY - order.SHIPPED_QTY);
                    allocationProc.SetProcessData(orderLineMap);
                    allocationProc.Exceute(shippingOrderId);
                    return allocationProc.TotalAllocatedQty;
                };
                // Same pattern as in AutoAllocateAsOneCommit: one NoWait lock object,
                // re-initialised and locked per SKU under the first owner, before the order is
                // processed.
                using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null))
                {
                    skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var item in shippingRelatedData.GetDetailSkuIds())
                    {
                        skuLock.Init(skuOwnerId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, item);
                        skuLock.Lock();
                    }
                    result.AddRange(OrderProcessAsPossible(shippingOrderId, "自动分配", queryDataFunc, chunkDataFunc,
                    queryBatchDataFunc, processFunc, allocationProc, isNotTracking, skipChildProcess));
                }
            }
            return result;
        }
        /// <summary>
        /// Tells whether the order's allocate rule is of version V1. It takes one detail (the first
        /// the query returns), resolves the rule id from that detail's owners, SKU and own
        /// ALLOCATE_RULE_ID, and compares the cached rule's ROW_VERSION. No detail, an empty rule
        /// id or no cached rule each give false.
        /// </summary>
        public bool IsNewAllocateRule(string shippingOrderId)
        {
            var datas = _repo.GetQueryableByQuery<shipping_order_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId)
                .Select(n => new
                {
                    n.SKU_OWNER_ID,
                    n.OWNER_ID,
                    n.SKU_ID,
                    n.ALLOCATE_RULE_ID
                }).FirstOrDefault();
            if (datas == null) return false;
            var ruleString = CacheOwnerInfoExtensions.GetSkuAllocateRuleId(Unity.Resolve<CacheOwnerInfo>(),
                    datas.SKU_OWNER_ID, datas.OWNER_ID, datas.SKU_ID,
                    new[] { datas.ALLOCATE_RULE_ID });
            if (string.IsNullOrEmpty(ruleString)) return false;
            return Unity.Resolve<CacheRuleInfo>().GetAllocateRule(ruleString)?.ROW_VERSION == "V1";
        }
        /// <summary>
        /// 设置生成分配明细
        /// </summary>
        /// <param name="generateProcess"></param>
        public void SetGenerateProcess(IGenerateShippingAllocateDetailProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }
        /// <summary>
        /// 设置生成取消分配明细
        /// </summary>
        /// <param name="generateCancelProcess"></param>
        public void SetCancelGenerateProcess(IGenerateShippingPickDetailProcess generateCancelProcess)
        {
            this.generateCancelProcess = generateCancelProcess;
        }
        /// <summary>
        /// 设置预处理流程
        /// </summary>
        /// <param name="preProcess"></param>
        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }
        /// <summary>
        /// 设置取消分配附加流程
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetCancelAdditionalProcess(IPickAdditionProcess additionalProcess)
        {
            cancelAdditionalProcess = additionalProcess;
        }
        /// <summary>
        /// 手工分配
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="skuId"></param>
        public void ManualAllocate(string shippingOrderId, string skuId)
        {
            // Allocates one SKU of one order by hand, under the "Allocate" lock for that order and
            // SKU with one retry. The source data decides the lines and quantities. The header is
            // updated within the single commit, and the wave is refreshed after it.
            using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {

                List<decimal> orderLineIds;

                skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                skuLock.Lock();

                AllocationProcessor allocationProc = Unity.Resolve<AllocationProcessor>();

                var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();

                shippingRelatedData.Register(shippingOrderId);

                // Where the caller sets no generate process, the order's open lines of the SKU take its stock, as the
                // SKU generate process (its Init takes the order and the SKU) finds it.
                if (generateProcess == null)
                {
                    var skuProcess = Unity.Resolve<Common.Processor.DefaultAllocateGenerateDataProcess.DefaultSkuGenerateDataProcessor>();
                    skuProcess.Init(shippingOrderId, skuId);
                    generateProcess = skuProcess;
                }

                // CheckHasDetails throws on an empty source. The lines to load are the distinct
                // ORDER_LINE_IDs of the source rows, with 0 standing for a missing one.
                var sourceData = generateProcess.GetProcessData();
                CheckHasDetails(sourceData);
                orderLineIds = sourceData.Select(p => p.ORDER_LINE_ID.GetValueOrDefault()).Distinct().ToList();
                // Increments the order's "ShippingOrderManualProcessing" counter inside this using
                // block; AutoSuitllocateAsPossible checks this counter.
                using (FunctionStatusProxyService.QuantumAtomicCacheManagerProxy atomicCache = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                {
                    atomicCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    atomicCache.Init(shippingOrderId);
                    atomicCache.Increment();

                    var orderDetails = new List<shipping_order_detail>();
                    var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    // Only the source's lines that are still open are loaded, and the call throws
                    // when none remain.
                    shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), orderDetails,
                        detailFilter: n => orderLineIds.Contains(n.LINE_ID) &&
                    !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.ORDER_QTY > n.ALLOCATED_QTY + n.PICKED_QTY + n.SHIPPED_QTY);
                    if (!orderDetails.Any())
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要处理的订单明细数据");
                    }
                    // Detail timestamps are off and header updates are on, the reverse of the
                    // batch modes.
                    var options = InitOptions();
                    options.IsExecuteDetailTimestamp = false;
                    options.ProhibitUpdateOrder = false;
                    InitProcess(allocationProc, options);
                    // The header takes the stored status of the order's other lines with the new one of the SKU's lines
                    // (AllDetailStatus), as CancelAllocate's does: the related data holds the SKU's lines only.
                    allocationProc.IsUsedNewUpdateOrder = true;
                    UnitOfWorkWrap.ProhibitCommit();
                    // Register narrows the related data to the source's lines before Exceute runs
                    // on them.
                    shippingRelatedData.Register(shippingOrderId,
                        n => orderLineIds.Contains(n.LINE_ID));
                    allocationProc.SetProcessData(sourceData);
                    allocationProc.Exceute(shippingOrderId);
                    AppServiceCommon.Commit(this);
                    UpdateWave(allocationProc.Order.WAVE_ID);
                }
            }
        }
        /// <summary>
        /// Cancels one SKU's allocations across several orders in one commit. It locks the SKU for
        /// each order, takes the picks and their values from generateCancelProcess, and cancels
        /// order by order. It then runs the optional additional and lot-number steps, commits,
        /// sends messages and refreshes a wave.
        /// </summary>
        public void CancelAllocateBySku(List<string> shippingOrderIds, string skuId)
        {
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();

            // One "Allocate" lock object, re-initialised and locked for each order with NoWait for
            // this SKU.
            using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {
                skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var item in shippingOrderIds)
                {
                    skuLock.Init(item, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId);
                    skuLock.Lock();
                }

                // The pick dictionary is grouped by each pick's SHIPPING_ORDER_ID, so only orders
                // that have picks to cancel get their counter raised and are processed.
                var sourceData = generateCancelProcess.GetProcessData();
                CheckHasCancelDetails(sourceData);
                var processData = sourceData.GroupBy(n => n.Key.SHIPPING_ORDER_ID).ToArray();
                var shippingOrderIdList = processData.Select(p => p.Key).ToList();
                using (FunctionStatusProxyService.QuantumAtomicCacheManagerProxy atomicCache = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing"))
                {
                    atomicCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var item in shippingOrderIdList)
                    {
                        atomicCache.Init(item);
                        atomicCache.Increment();
                    }
                    var orderDetails = new List<shipping_order_detail>();
                    var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    // The check needs at least one line of this SKU in those orders that is
                    // neither cancelled nor closed; the allocated quantities are not filtered
                    // here.
                    shippingRelatedData.Fill(shippingOrderIdList, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), orderDetails,
                        detailFilter: n => n.SKU_ID == skuId
                    && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                    if (!orderDetails.Any())
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要处理的订单明细数据");
                    }
                    var options = InitOptions();
                    options.IsExecuteDetailTimestamp = false;
                    options.ProhibitUpdateOrder = false;
                    InitProcess(allocationProc, options);
                    UnitOfWorkWrap.ProhibitCommit();
                    if (preProcess != null)
                    {
                        preProcess.Exceute();
                    }

                    foreach (var process in processData)
                    {
                        var shippingOrderId = process.Key;
                        shippingRelatedData.Register(shippingOrderId);
                        // Each order's picks, with their values, become the processor's data for
                        // Cancel.
                        allocationProc.SetProcessData(process.ToDictionary(n => n.Key, n => n.Value));
                        allocationProc.Cancel(shippingOrderId);
                    }
                    if (cancelAdditionalProcess != null)
                    {
                        cancelAdditionalProcess.Data = sourceData;
                        cancelAdditionalProcess.Exceute(sourceData.Keys.ToList());
                    }
                    if (customeCancelUpdateLotNumProcess != null)
                    {
                        customeCancelUpdateLotNumProcess.Exceute();
                    }
                    AppServiceCommon.Commit(this);
                    AppServiceCommon.SendMessage(Unity);
                    // Only the wave of the processor's Order, as left by the last Cancel, is
                    // refreshed.
                    UpdateWave(allocationProc.Order.WAVE_ID);
                }
            }

        }
        /// <summary>
        /// An empty allocation source is a business error rather than a no-op.
        /// </summary>
        private void CheckHasDetails(List<ShippingPickDetailQueryDTO> details)
        {
            if (!details.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要分配的订单明细数据,请检查!");
            }
        }
        /// <summary>
        /// An empty cancel source is a business error rather than a no-op.
        /// </summary>
        private void CheckHasCancelDetails(Dictionary<shipping_pick_detail, decimal> details)
        {
            if (!details.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要取消分配的订单明细数据!");
            }
        }
        /// <summary>
        /// Re-runs allocation for the waves, then the orders, then stockup. Each item has its own
        /// try, so a failure is logged and the rest still run, and nothing is reported back to the
        /// caller.
        /// </summary>
        public void ShippingOrderReAllocate(List<string> waveIds, List<string> allocateOrderIds, List<string> stockupOrderIds)
        {
            var waveAppService = Unity.Resolve<WaveAppService>();
            foreach (var waveId in waveIds)
            {
                try
                {
                    waveAppService.WaveAutoAllocate(waveId);
                }
                catch (Exception ex)
                {
                    LogEx.LogError($"波次{waveId}分配失败", ex);
                }
            }
            foreach (var allocateOrderId in allocateOrderIds)
            {
                try
                {
                    AutoAllocateAsPossible(allocateOrderId);
                }
                catch (Exception ex)
                {
                    LogEx.LogError($"订单{allocateOrderId}分配失败", ex);
                }
            }
            foreach (var stockupOrderId in stockupOrderIds)
            {
                try
                {
                    // Stockup runs for one order at a time, with null as its second argument.
                    Stockup(new List<string> { stockupOrderId }, null);
                }
                catch (Exception ex)
                {
                    LogEx.LogError($"订单{stockupOrderId}备货失败", ex);
                }
            }
        }
        #region 多线程分配

        /// <summary>
        /// Allocates several orders, each in its own child container and unit of work, so each
        /// order commits or resets on its own. The caches and the related data are loaded once
        /// through the parent container and shared. The result holds the processor's own results
        /// plus one summary entry per order that commits or throws.
        /// </summary>
        public List<SyncResult> ChildThreadWholeOrderAllocate(List<string> orderIds,
            ShippingOrderAllocationOptions allocationOptions = null)
        {
            List<SyncResult> result = new List<SyncResult>();
            //获取规则
            var cacheRuleInfo = Unity.Resolve<CacheRuleInfo>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Loads tracked, unlike WholeOrderAllocate, because each child unit of work tracks the
            // details.
            shippingRelatedData.IsNoTracking = false;
            var orderDetails = new List<shipping_order_detail>();
            var invalidStatus = new[] { CommonStatus.Cancelled, CommonStatus.Closed };
            shippingRelatedData.Fill(orderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), orderDetails,
                new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(),
                detailFilter: x => x.ORDER_QTY > x.ALLOCATED_QTY + x.PICKED_QTY + x.SHIPPED_QTY && !invalidStatus.Contains(x.ORDER_STATUS_SC));
            if (!orderDetails.Any())
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有需要处理的订单");
            }

            var detailLots = _repo.GetByQuery<shipping_detail_lot>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            var pickMaxSeqNoMap = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new
                {
                    SHIPPING_ORDER_ID = n.Key,
                    SEQ_NO = n.Max(m => m.SEQ_NO)
                }).ToList()
                .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
            var orderDetail = orderDetails.Select(n => n.SKU_ID).Distinct().ToArray();
            // As in WholeOrderAllocate, the first line's owner keys the caches for all orders'
            // SKUs.
            var skuOwnerId = orderDetails.First().SKU_OWNER_ID ?? orderDetails.First().OWNER_ID;
            var cacheOwenr = Unity.Resolve<CacheOwnerInfo>();

            if (!string.IsNullOrEmpty(skuOwnerId))
            {
                CacheOwnerInfoExtensions.CacheOutboundSkuInfos(cacheOwenr, skuOwnerId, orderDetail);
                CacheOwnerInfoExtensions.CacheAllocateRuleInfo(cacheOwenr, cacheRuleInfo, skuOwnerId, orderDetail);
            }
            var whInfo = CommonMethod.GetWh(Unity);
            // Default options when none are given: no partial allocation, no detail reload, the
            // new header update, stockup calculation and recording. The one object is used for
            // every order.
            allocationOptions = allocationOptions ?? new ShippingOrderAllocationOptions
            {
                AllowPartAllocation = false,
                IsNotReloadDetail = true,
                IsNewUpdateOrder = true,
                IsAutoCalcHasStockup = true,
                IsRecordAlreadyAllocateInvs = true,
            };
            var groupOrder = orderDetails.GroupBy(n => n.SHIPPING_ORDER_ID);
            foreach (var process in groupOrder)
            {
                var shippingOrderId = process.Key;
                // A child container per order supplies a fresh processor and unit of work, and
                // both are disposed with it when the order is done.
                using (var childContainer = UnityTool.GetCreateChildContainer(whInfo))
                {
                    var allocationProc = childContainer.Resolve<AllocationProcessor>();
                    try
                    {
                        var unitofWork = childContainer.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                        allocationProc.SetOptions(allocationOptions);

                        allocationProc.SetRuleData(cacheRuleInfo);
                        shippingRelatedData.Register(shippingOrderId);
                        var detailOrders = shippingRelatedData.GetDetails();
                        // An order with no details after Register is skipped without a result
                        // entry.
                        if (detailOrders.Count == 0)
                            continue;

                        shippingRelatedData.InitData(detailLots: detailLots.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList(), pickMaxSeqNoMap: pickMaxSeqNoMap);
                        allocationProc.DisabledAutoCommit();
                        allocationProc.SetRelatedData(shippingRelatedData);
                        allocationProc.SetOwnerData(cacheOwenr);
                        allocationProc.BeforeUpdateOrderFunc = () =>
                        {
                            unitofWork.Tracking(shippingRelatedData.GetOrder());
                            unitofWork.Tracking(shippingRelatedData.GetOrderProcess());
                            unitofWork.Trackings(shippingRelatedData.GetAllProcess());
                        };
                        unitofWork.Trackings(detailOrders);
                        // Commit is held while Exceute runs, so the order is committed only by the
                        // branch below.
                        unitofWork.ProhibitCommit();
                        // The source quantity per line is the summed remaining quantity of the
                        // rows with that LINE_ID. For example, one row with 10 ordered and 4
                        // allocated gives 6.
                        allocationProc.SetProcessData(process.GroupBy(n => n.LINE_ID).ToDictionary(
                            n => n.Key, n => n.Sum(p => p.ORDER_QTY - p.ALLOCATED_QTY - p.PICKED_QTY - p.SHIPPED_QTY)));
                        allocationProc.Exceute(shippingOrderId);

                        var processResult = allocationProc.GetProcessResult();
                        result.AddRange(processResult);
                        // Any "N" in the processor's results resets the child unit of work and
                        // drops the order's changes. Otherwise ResetCommit then Commit save them,
                        // and a "Y" entry is added.
                        if (!processResult.Any(n => n.IS_OK == "N"))
                        {
                            unitofWork.ResetCommit();
                            unitofWork.Commit();
                            //提交数据库事务
                            result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = shippingOrderId, ERROR_MSG = C.R("WebApiService_000224") });
                        }
                        else
                        {
                            unitofWork.Reset();
                        }
                    }
                    catch (Exception ex)
                    {
                        // An exception adds an "N" entry with its message, or an empty string,
                        // plus whatever results the processor had gathered, and the loop moves on
                        // to the next order.
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = ex.Message ?? "" });
                        result.AddRange(allocationProc.GetProcessResult());
                    }
                }
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Creates the order's lines from generateProcessor, first creating the header when the
        /// edit has no order id. It then allocates them from generateProcess in one commit that
        /// sends messages once it completes.
        /// </summary>
        public void CreateDetailAndOneClickAllocate(string shippingOrderId, string skuId, IGenerateShippingOrderProcessor generateProcessor,
            OrderDetailCreateOperation operation = null,
            ShippingOrderOptions options = null)
        {
            var shippingOrderService = Unity.Resolve<IShippingOrderService>();
            var allocationProc = AllocationProcessor;
            // The lock and the manual counter are keyed on the shippingOrderId passed in; the id
            // is replaced by the edit's id further down.
            using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
            {

                skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                skuLock.Lock();
                using (FunctionStatusProxyService.QuantumAtomicCacheManagerProxy atomicCache = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                {
                    atomicCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    atomicCache.Init(shippingOrderId);
                    atomicCache.Increment();
                    UnitOfWorkWrap.ProhibitCommit();
                    var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                    shippingRelatedData.Register(shippingOrderId);
                    shippingRelatedData.EnableUnitWorkCache();
                    if (preProcess != null)
                    {
                        preProcess.Exceute();
                    }
                    //先创建出单，再分配
                    var orderEdit = generateProcessor.GetProcessData();

                    shippingOrderService.IsNewVersion = true;
                    shippingOrderService.IsServiceCreate = true;
                    shippingOrderService.SetIsAutoCommit(false);
                    shippingOrderService.SetOrderDetailOperation(operation);
                    shippingOrderId = orderEdit.SHIPPING_ORDER_ID;

                    // Without an id, a header is created first. The detail list is taken off so
                    // that CreateOrder makes only the header, then put back for
                    // CreateOrderDetailsNew.
                    if (string.IsNullOrEmpty(orderEdit.SHIPPING_ORDER_ID))
                    {
                        var details = orderEdit.ShippingOrderDetailList;
                        orderEdit.ShippingOrderDetailList = new List<ShippingOrderDetailEditDTO>();
                        shippingOrderId = shippingOrderService.CreateOrder(orderEdit);
                        orderEdit.ShippingOrderDetailList = details;
                    }
                    shippingOrderService.Init(shippingOrderId);
                    shippingOrderService.CreateOrderDetailsNew(orderEdit.ShippingOrderDetailList);

                    // With no caller options, the processor's InitOptionNew supplies them, and
                    // Prepare applies them before the source is read.
                    if (options == null)
                    {
                        options = allocationProc.InitOptionNew();
                    }
                    allocationProc.Prepare(options);

                    // An empty source throws after the lines were created but before the commit,
                    // so neither the lines nor the header are committed.
                    var sourceData = generateProcess.GetProcessData();
                    CheckHasDetails(sourceData);
                    allocationProc.SetProcessData(sourceData);
                    allocationProc.Exceute(shippingOrderId);
                    AppServiceCommon.Commit(this, () =>
                    {
                        AppServiceCommon.SendMessage(Unity);
                    });
                }
            }
        }
        /// <summary>
        /// Cancels allocations of several orders in one commit. It works like CancelAllocateBySku
        /// but locks per order without a SKU, accepts caller options and takes the header state
        /// from all lines (IsUsedNewUpdateOrder).
        /// </summary>
        public void CancelAllocate(List<string> shippingOrderIds,
           ShippingOrderOptions shippingOptions = null)
        {
            var allocationProc = Unity.Resolve<AllocationProcessor>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            using (FunctionStatusProxyService.QuantumLockManagerProxy skuLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Allocate", null, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var item in shippingOrderIds)
                {
                    skuLock.Init(item, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    skuLock.Lock();
                }
                // Commit is held before the source is read, so the cancels are committed only by
                // AppServiceCommon.Commit at the end.
                UnitOfWorkWrap.ProhibitCommit();
                var sourceData = generateCancelProcess.GetProcessData();
                CheckHasCancelDetails(sourceData);
                var processData = sourceData.GroupBy(n => n.Key.SHIPPING_ORDER_ID).ToArray();
                var shippingOrderIdList = processData.Select(p => p.Key).ToList();
                using (FunctionStatusProxyService.QuantumAtomicCacheManagerProxy atomicCache = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing"))
                {
                    atomicCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var item in shippingOrderIdList)
                    {
                        atomicCache.Init(item);
                        atomicCache.Increment();
                    }

                    // The caller's options object, when given, is changed in place by the two
                    // flags below.
                    var options = shippingOptions ?? InitOptions();
                    options.IsExecuteDetailTimestamp = false;
                    options.ProhibitUpdateOrder = false;
                    InitProcess(allocationProc, options);
                    if (preProcess != null)
                    {
                        preProcess.Exceute();
                    }

                    allocationProc.IsUsedNewUpdateOrder = true;
                    foreach (var process in processData)
                    {
                        var shippingOrderId = process.Key;
                        shippingRelatedData.Register(shippingOrderId);
                        allocationProc.SetProcessData(process.ToDictionary(n => n.Key, n => n.Value));
                        allocationProc.Cancel(shippingOrderId);
                    }
                    if (cancelAdditionalProcess != null)
                    {
                        cancelAdditionalProcess.Data = sourceData;
                        cancelAdditionalProcess.Exceute(sourceData.Keys.ToList());
                    }
                    AppServiceCommon.Commit(this);
                    // The wave refresh uses the processor's Order as left by the last Cancel.
                    UpdateWave(allocationProc.Order.WAVE_ID);
                }
            }
        }

        void SendOrderMessage()
        {
            AppServiceCommon.SendMessage(this.Unity);
        }
    }
}
