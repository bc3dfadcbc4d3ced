/*
 * Confirms stock-up lines of shipping orders and turns them into pick tasks. Each entry point
 * reads stock-up rows, either from a generator set beforehand through the setters or from the
 * caller's arguments. It then loads the order into a shared order cache and runs three processors
 * in a fixed order: stock-up builds pick requests, allocation assigns inventory to them, and pick
 * creates the pick details. Concurrent work is held apart by named distributed locks keyed by
 * order, owner and SKU, and an atomic counter under "ShippingOrderManualProcessing" is bumped for
 * each order. Wave ids gathered along the way are passed to UpdateWave after the commit. Some
 * state lives on the instance between calls: the injected collaborators, the options, the shipping
 * and wave flags, and the accumulated NowPickDatas.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dapper;

using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;

using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Extra;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;

using QuantumLockManagerProxy = FunctionStatusProxyService.QuantumLockManagerProxy;
using QuantumAtomicCacheManagerProxy = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingOrderStockupConfirmAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Yields stock-up rows paired with quantities. ManualConfirm reads it directly, so
        /// SetGenerateShippingStockup must be called before ManualConfirm. The single-SKU
        /// ManualStockupConfirm builds a default generator when this is null.
        /// </summary>
        private IGenerateShippingStockupDetail generateShippingStockup;
        /// <summary>
        /// Per-order source of stock-up pairs, used only by the wave overload of
        /// ManualStockupConfirm. That overload calls GetProcessData once for each order id, so this
        /// must be set before it runs.
        /// </summary>
        private IGenerateShippingStockupDetailByOrder generateShippingStockupByOrder;
        /// <summary>
        /// Supplies the stock-up rows that ExecuteStockupDetailConfirm processes one at a time; it
        /// must be set before that method is called.
        /// </summary>
        private IGenerateShippingStockupDetailDataProcess generateShippingStockupDetailDataProcess;
        /// <summary>
        /// Optional. It is passed into GeneratePickDetail by the manual confirms, and its
        /// GetExtraMethod is then called with the finished pick details before the commit. Every
        /// use is null-conditional, so leaving it unset skips both steps.
        /// </summary>
        private IShippingStockupDetailExtra shippingStockupExtra;
        /// <summary>
        /// 播种刷新
        /// </summary>
        private List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> _nowPickDatas;
        /// <summary>
        /// Optional hook that runs over the pick details of a manual or wave confirm just before
        /// AppServiceCommon.Commit; null skips it.
        /// </summary>
        private IDataProcessor<SCM.WMS7.Model.Models.shipping_pick_detail> additionalProcess;
        /// <summary>
        /// When set, the single-SKU and wave overloads of ManualStockupConfirm use this instance in
        /// place of a fresh InitOptions(). The flags those methods assign, such as
        /// IsAlwaysKeepInvUsed in the wave overload, are therefore written onto this shared object
        /// and are still set on later calls.
        /// </summary>
        private ShippingOrderOptions _options;

        /// <summary>
        /// 确认发货
        /// </summary>
        private bool isShipped = false;
        /// <summary>
        /// 设置是否为波次捡货
        /// </summary>
        private bool isWavePickTask = false;

        /// <summary>
        /// 设置备货CreateOrder
        /// </summary>
        /// <param name="generateShippingStockup"></param>
        public void SetGenerateShippingStockup(IGenerateShippingStockupDetail generateShippingStockup)
        {
            this.generateShippingStockup = generateShippingStockup;
        }
        /// <summary>
        /// 设置备货CreateOrder
        /// </summary>
        /// <param name="generateShippingStockupByOrder"></param>
        public void SetGenerateShippingStockupByOrder(IGenerateShippingStockupDetailByOrder generateShippingStockupByOrder)
        {
            this.generateShippingStockupByOrder = generateShippingStockupByOrder;
        }
        /// <summary>
        /// 设置备货数据处理
        /// </summary>
        /// <param name="generateShippingStockupDetailDataProcess"></param>
        public void SetGenerateShippingStockupDetailDataProcess(IGenerateShippingStockupDetailDataProcess generateShippingStockupDetailDataProcess)
        {
            this.generateShippingStockupDetailDataProcess = generateShippingStockupDetailDataProcess;
        }
        /// <summary>
        /// 设置备货OrderDetail的额外逻辑
        /// </summary>
        /// <param name="shippingStockupExtra"></param>
        public void SetShippingStockupDetailExtra(IShippingStockupDetailExtra shippingStockupExtra)
        {
            this.shippingStockupExtra = shippingStockupExtra;
        }
        /// <summary>
        /// 设置额外处理逻辑
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(IDataProcessor<SCM.WMS7.Model.Models.shipping_pick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }
        /// <summary>
        /// webapi用
        /// </summary>
        /// <param name="Unity"></param>
        /// <param name="unitOfWork"></param>
        /// <param name="unitOfWorkWrap"></param>
        public ShippingOrderStockupConfirmAppService(IWmsWorkContext Unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(Unity, unitOfWork, unitOfWorkWrap)
        {
            // Starts empty for each instance. The single-SKU and wave overloads of
            // ManualStockupConfirm append their pick requests to it, and nothing in this class
            // clears it, so NowPickDatas grows across calls on the same instance.
            _nowPickDatas = new List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO>();
        }
        /// <summary>
        /// 预览模式 分配情况下实时生成子件
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public List<SCM.WMS7.DTO.Other.SyncResult> ExecuteStockupDetailConfirm(string shippingOrderId)
        {
            //强制子线程开启不跟随主线程事务 不在这个层级的事务里
            //此线程下的数据库请求使用新的事务
            UnitOfWorkWrap.UsingNewTracking();
            // Holds one entry per stock-up row, with IS_OK "Y" or "N" and the row's LINE_ID, so a
            // failing row is reported without stopping the rows after it.
            var result = new List<SCM.WMS7.DTO.Other.SyncResult>();
            // Keyed by the order id, so two confirms of the same order cannot overlap; the lock is
            // released when this using block ends, before the event-log task and the wave update
            // run.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingStockupConfirmPick",
                   shippingOrderId))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                // The lock is taken before any stock-up data is read, so the rows processed below
                // cannot change under a second confirm of the same order.
                lockManager.Lock();

                // The three processors form a pipeline: stock-up output feeds allocation, and
                // allocation's PickDetails feed the pick processor.
                var stockupProcessor = Unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
                var allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
                var pickProcessor = Unity.Resolve<Processor.OrderProcessor.PickProcessor>();
                using (var quantumCache = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<DTO.Enum.OrderOperationDesc>("ShippingOrderManualProcessing"))
                {
                    quantumCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    // Init selects the counter for this order and must come before Increment.
                    quantumCache.Init(shippingOrderId);
                    quantumCache.Increment();

                    var cacheData = Unity.Resolve<CacheOwnerInfo>();
                    var cacheRuleInfo = Unity.Resolve<Cache.CacheRuleInfo>();
                    // Each element is a shipping_stockup_detail; the loop below wraps it in a
                    // one-item list for the processors and reads its ORDER_LINE_ID and LINE_ID.
                    var stockupGroups =
                        generateShippingStockupDetailDataProcess.GetProcessData();
                    //校验子件存在
                    stockupGroups.CheckListExists(DTO.Enum.Tips.未配置配伍数据, "没有需要处理的订单数据");

                    using (var allocateLock = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate"))
                    {
                        // The same "AutoAllocate" lock name is used by the other entry points, so
                        // allocation for a given owner and SKU is serialized across them.
                        allocateLock.SetExpireTime(10000);
                        allocateLock.SetWhId(CommonMethod.GetWhGid(Unity));
                        // Rows are grouped by SKU_OWNER_ID, falling back to OWNER_ID; for example,
                        // a row with SKU_OWNER_ID null and OWNER_ID "A" falls into group "A". The
                        // same key is then used for the SKU lock and for the owner caches.
                        foreach (var ownerGrop in stockupGroups.GroupBy(g => g.SKU_OWNER_ID ?? g.OWNER_ID))
                        {
                            var skus = ownerGrop.Select(s => s.SKU_ID).Distinct().ToArray();
                            foreach (var sku in skus)
                            {
                                // One manager is re-initialised and locked for each distinct SKU
                                // with NoWait, so it ends up holding a lock for every
                                // owner-and-SKU pair before allocation starts.
                                allocateLock.Init(ownerGrop.Key, retryscondition: QuantumLockManagerProxy.LockCondition.NoWait, robj: sku);
                                allocateLock.Lock();
                            }

                            // Preloads SKU info and allocation rules for the owner's SKUs into
                            // cacheData; the allocation and pick processors receive this same
                            // cache just below.
                            cacheData.CacheOutboundSkuInfos(ownerGrop.Key, skus);
                            cacheData.CacheAllocateRuleInfo(cacheRuleInfo, ownerGrop.Key, skus);
                        }

                        // Allocation and pick share one owner cache and one rule cache, so both
                        // see the same preloaded SKU rules.
                        allocationProcessor.SetOwnerData(cacheData);
                        allocationProcessor.SetRuleData(cacheRuleInfo);

                        pickProcessor.SetIsProcessIgnoreStatus(true);
                        pickProcessor.SetOwnerData(cacheData);
                        pickProcessor.SetRuleData(cacheRuleInfo);
                        // This options object is shared by the stock-up and pick processors, while
                        // allocation gets its own ShippingOrderAllocationOptions with
                        // IsNotReloadDetail set.
                        var options = InitOptions();

                        options.IsExecuteDetailTimestamp = false;
                        options.ProhibitUpdateOrder = false;
                        allocationProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                        pickProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                        pickProcessor.SetIsProcessIgnoreStatus(true);

                        InitProcess(stockupProcessor, options);
                        InitProcess(allocationProcessor,
                            new ShippingOrderAllocationOptions { IsNotReloadDetail = true });
                        InitProcess(pickProcessor, options);
                        // Order lines whose ORDER_STATUS_SC is Cancelled or Closed are left out of
                        // the load below.
                        var invalidStatus = new int[]
                        {
                            DTO.Enum.CommonStatus.Cancelled,
                            DTO.Enum.CommonStatus.Closed,
                        };

                        // The order is loaded once into the cache, and the detail filter fills
                        // details only with lines still owing a pick. For example, STOCKUP_QTY 10
                        // with PICKED_QTY 4 and SHIPPED_QTY 3 is kept because 10 > 7, while
                        // STOCKUP_QTY 7 with the same counts is dropped. Lines whose stock-up
                        // status is New, or whose order status is cancelled or closed, are also
                        // dropped.
                        var cacheOrder = Unity.Resolve<CacheShippingOrderRelatedData>();
                        var details = new List<Model.Models.shipping_order_detail>();
                        cacheOrder.Fill(
                            new List<string> { shippingOrderId },
                            new List<Model.Models.shipping_order>(),
                            new List<Model.Models.shipping_process>(),
                            new List<Model.Models.shipping_process_list>(),
                            details,
                            new List<Model.Models.shipping_trade_partner>(),
                            new List<Model.Models.shipping_transport>(),
                            new List<Model.Models.shipping_udf>(),
                            null,
                            new List<Model.Models.shipping_equipment_detail>(),
                            new List<Model.Models.shipping_pick_detail>(),
                            null,
                            detailFilter: n => n.STOCKUP_QTY > (n.PICKED_QTY + n.SHIPPED_QTY) &&
                                               n.STOCKUP_STATUS_SC != (int?)DTO.Enum.OrderStockupStatus.New &&
                                               !invalidStatus.Contains(n.ORDER_STATUS_SC)
                        );

                        // More than 10 stock-up rows switch the unit of work to detached commits;
                        // 11 rows gives true and 10 gives false.
                        var isCommitDetached = stockupGroups.Count > 10;
                        // All three processors share this one cache, so each works on the entities
                        // the others have already updated.
                        stockupProcessor.SetRelatedData(cacheOrder);
                        allocationProcessor.SetRelatedData(cacheOrder);
                        pickProcessor.SetRelatedData(cacheOrder);
                        UnitOfWorkWrap.SetDetachedCommitted(isCommitDetached);
                        // Each stock-up row gets its own try, commit and result entry, so earlier
                        // rows stay committed when a later row fails.
                        foreach (var stockup in stockupGroups)
                        {
                            try
                            {
                                // Called at the start of every iteration, before anything is
                                // tracked; the row's work is then written by the
                                // AppServiceCommon.Commit at the end of the try.
                                UnitOfWorkWrap.ProhibitCommit();
                                //按需重载订单
                                cacheOrder.Register(shippingOrderId);
                                // ORDER_LINE_ID is nullable and is cast to decimal here, so a
                                // stock-up row without an order line throws at this point and is
                                // reported as "N".
                                var detail = cacheOrder.GetDetail((decimal)stockup.ORDER_LINE_ID);
                                var details1 = new List<Model.Models.shipping_order_detail> { detail };
                                var stockups1 = new List<Model.Models.shipping_stockup_detail> { stockup };

                                // The detail, the stock-up row and the order are tracked so that
                                // the processors' changes to them are included in this row's
                                // commit.
                                UnitOfWorkWrap.Trackings(details1);
                                UnitOfWorkWrap.Trackings(stockups1);
                                TrackingOrder(cacheOrder);

                                // Turns the single detail and stock-up pair into pick requests;
                                // allocation then assigns inventory and exposes the result as
                                // PickDetails.
                                var pickdatas =
                                    stockupProcessor.GeneratePickDetail(details1, stockups1);
                                allocationProcessor.SetProcessData(pickdatas);
                                allocationProcessor.Exceute(shippingOrderId);

                                //存放数据
                                pickProcessor.SetStockups(stockupProcessor.ToShippingWaveStockup(stockupProcessor.GetStockups()),
                                    stockupProcessor.GetStockups());
                                // The pick processor consumes allocation's output, so allocation
                                // must be executed first.
                                pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                                pickProcessor.Exceute(shippingOrderId);

                                // Commits only this row's changes; a failure after this point
                                // would still leave them saved.
                                AppServiceCommon.Commit(this);

                                // The wave id is only collected here; UpdateWave(WaveIds) runs
                                // once, after every row and outside the locks.
                                AddWaveId(pickProcessor.Order.WAVE_ID);

                                result.Add(new DTO.Other.SyncResult
                                {
                                    IS_OK = "Y",
                                    ShippingOrderId = shippingOrderId,
                                    DATA_LINE_ID = stockup.LINE_ID.ToString(),
                                });
                            }
                            catch (Exception e)
                            {
                                // Both the unit of work and the cached order are reset, so the
                                // failed row's changes are dropped and the next row's Register
                                // starts from reloaded data. The exception is logged and recorded,
                                // not rethrown.
                                UnitOfWorkWrap.Reset();
                                cacheOrder.Reset();
                                LogEx.LogError("备货确认拣货异常:", e);
                                result.Add(new DTO.Other.SyncResult
                                {
                                    IS_OK = "N",
                                    ShippingOrderId = shippingOrderId,
                                    DATA_LINE_ID = stockup.LINE_ID.ToString(),
                                    ERROR_MSG = e.Message,
                                });
                            }
                        }
                    }
                }
            }

            //启动异步任务
            new TaskContextWithWh(Unity).RunAsync(taskUnity => { taskUnity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SendEventLog(taskUnity); });
            //保存之后 更新波次相关信息
            UpdateWave(WaveIds);
            // The event-log task and UpdateWave above run only after all lock scopes have closed.
            return result;
        }

        /// <summary>
        /// Confirms whole orders, with one unit of work per order, inside OrderProcessLockWrap.
        /// When batchProcess carries LargeLineBatchDealData, at most BatchDealLimit detail lines of
        /// an order are taken per call.
        /// </summary>
        private List<DTO.Other.SyncResult> ExecuteStockupConfirmWholeOrder(List<string> shippingOrderIds, WholeOrderBatchProcess batchProcess)
        {
            //强制子线程开启不跟随主线程事务 不在这个层级的事务里
            //此线程下的数据库请求使用新的事务
            UnitOfWorkWrap.UsingNewTracking();
            // The lambda runs under the lock manager supplied by OrderProcessLockWrap; its
            // IsExpired flag is checked before each commit and after each order.
            return OrderProcessLockWrap(shippingOrderIds, lockManager =>
            {
                var cacheData = Unity.Resolve<CacheOwnerInfo>();
                var cacheLotData = Unity.Resolve<Cache.CacheLotData>();
                var cacheRuleInfo = Unity.Resolve<Cache.CacheRuleInfo>();
                var repo = Unity.Resolve<CrudRepositoryBase>();
                var stockupProcessor = Unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
                var allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
                var pickProcessor = Unity.Resolve<Processor.OrderProcessor.PickProcessor>();

                var details = new List<Model.Models.shipping_order_detail>();
                var result = new List<DTO.Other.SyncResult>();

                var invalidStatus = new[]
                {
                    DTO.Enum.CommonStatus.Cancelled,
                    DTO.Enum.CommonStatus.Closed,
                };

                // Used as the stock-up filter in Fill, so only stock-up rows still New or
                // PartStockup are loaded.
                var uncompletedStockupStatus = new[]
                {
                    DTO.Enum.OrderStockupStatus.New,
                    DTO.Enum.OrderStockupStatus.PartStockup
                };

                var cacheOrder = Unity.Resolve<CacheShippingOrderRelatedData>();
                ((DTO.Other.ShippingOrderRelatedData)cacheOrder).Register(default(Model.Models.shipping_order));
                // The detail filter matches ExecuteStockupDetailConfirm: the quantity stocked up
                // exceeds picked plus shipped, the stock-up status is not New, and the order is
                // live. The last argument restricts the loaded stock-up rows to uncompleted
                // statuses.
                cacheOrder.Fill(
                    shippingOrderIds,
                    new List<Model.Models.shipping_order>(),
                    new List<Model.Models.shipping_process>(),
                    new List<Model.Models.shipping_process_list>(),
                    details,
                    new List<Model.Models.shipping_trade_partner>(),
                    new List<Model.Models.shipping_transport>(),
                    new List<Model.Models.shipping_udf>(),
                    new List<Model.Models.shipping_stockup_detail>(),
                    new List<Model.Models.shipping_equipment_detail>(),
                    new List<Model.Models.shipping_pick_detail>(),
                    null,
                    detailFilter: n => n.STOCKUP_QTY > (n.PICKED_QTY + n.SHIPPED_QTY) &&
                                       n.STOCKUP_STATUS_SC != (int?)DTO.Enum.OrderStockupStatus.New &&
                                       !invalidStatus.Contains(n.ORDER_STATUS_SC),
                    null,
                    null,
                    n => uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC)
                );

                // With no matching detail lines the whole call throws, and no result list is
                // produced.
                if (!details.Any())
                {
                    throw new BusinessException("没有需要处理的订单数据");
                }

                // The owner key falls back from SKU_OWNER_ID to OWNER_ID, the same as the lock
                // keys used per order below.
                foreach (var item in details.GroupBy(g => g.SKU_OWNER_ID ?? g.OWNER_ID))
                {
                    var skus = item.Select(s => s.SKU_ID).Distinct().ToArray();
                    cacheData.CacheOutboundSkuInfos(item.Key, skus);
                    cacheData.CacheAllocateRuleInfo(cacheRuleInfo, item.Key, skus);
                }

                cacheLotData.IncludeInvLot();
                allocationProcessor.SetOwnerData(cacheData);
                allocationProcessor.SetRuleData(cacheRuleInfo);

                pickProcessor.SetIsProcessIgnoreStatus(true);
                pickProcessor.SetOwnerData(cacheData);
                pickProcessor.SetRuleData(cacheRuleInfo);

                // Shared by the stock-up and pick processors; the batch branch below can switch
                // IsBatchDealDetail off on this same instance for the rest of the loop.
                var options = InitOptions();

                options.IsExecuteDetailTimestamp = false;
                options.ProhibitUpdateOrder = false;
                allocationProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                pickProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                //加入批处理判断
                options.IsBatchDealDetail = batchProcess.LargeLineBatchDealData != null;

                pickProcessor.SetIsProcessIgnoreStatus(true);

                InitProcess(stockupProcessor, options);
                InitProcess(allocationProcessor,
                    new ShippingOrderAllocationOptions { IsNotReloadDetail = true, IsRecordAlreadyAllocateInvs = true });
                InitProcess(pickProcessor, options);

                // Groups the loaded details into entries that each carry an OrderId and its
                // LineIds; the loop below handles one entry per iteration.
                var processData = GetOrderDetailProcess(details);
                // Detached commits are used when the batch reports large line counts or when
                // IsOrderNeedDetached decides so for these orders.
                var isDetached = batchProcess.HasLargeLineCountData ||
                                 IsOrderNeedDetached(processData);

                UnitOfWorkWrap.SetDetachedCommitted(isDetached);

                foreach (var orderLine in processData)
                {
                    // Placed before the try so that every order, including one following a failed
                    // order, starts in the same commit state.
                    UnitOfWorkWrap.ProhibitCommit();
                    var shippingOrderId = orderLine.OrderId;
                    try
                    {
                        var processLineIds = orderLine.LineIds;
                        //处理批处理.
                        if (batchProcess.LargeLineBatchDealData != null)
                        {
                            // For example, an order with 250 lines and a limit of 100 processes
                            // only its 100 lowest line ids in this call. An order with 80 lines is
                            // processed whole, which marks the batch completed and turns
                            // IsBatchDealDetail off on the shared options.
                            if (processLineIds.Count > batchProcess.LargeLineBatchDealData.BatchDealLimit)
                            {
                                processLineIds = processLineIds.OrderBy(n => n).Take(batchProcess.LargeLineBatchDealData.BatchDealLimit).ToList();
                            }
                            else
                            {
                                batchProcess.LargeLineBatchDealData.IsBatchDealCompleted = true;
                                options.IsBatchDealDetail = false;
                            }
                        }


                        // The order is registered with only the selected lines, so GetDetailSkus
                        // and GetStockupDetails below cover just those lines.
                        cacheOrder.Register(shippingOrderId, n => processLineIds.Contains(n.LINE_ID));

                        var skus = cacheOrder.GetDetailSkus();
                        var ownerId = cacheOrder.GetOrder()?.SKU_OWNER_ID ?? cacheOrder.GetOrder()?.OWNER_ID;
                        // A lock per order, released when this order is done, holding one
                        // "AutoAllocate" entry for each SKU under the order's owner.
                        using (var allocateLock = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate"))
                        {
                            allocateLock.SetExpireTime(10000);
                            allocateLock.SetWhId(CommonMethod.GetWhGid(Unity));
                            foreach (var sku in skus)
                            {
                                allocateLock.Init(ownerId, retryscondition: QuantumLockManagerProxy.LockCondition.NoWait, robj: sku);
                                allocateLock.Lock();
                            }

                            List<DTO.Query.ShippingPickDetailQueryDTO> pickdatas = null;
                            if (cacheOrder.GetOrder() != null)
                            {
                                var rstockups = cacheOrder.GetStockupDetails();
                                var lineIds = rstockups.Select(n => n.ORDER_LINE_ID ?? 0).Distinct().ToArray();
                                var trackDetails = cacheOrder.GetDetails().Where(n => lineIds.Contains(n.LINE_ID))
                                    .ToList();
                                UnitOfWorkWrap.Trackings(trackDetails);
                                UnitOfWorkWrap.Trackings(rstockups);

                                TrackingOrder(cacheOrder);

                                pickdatas = stockupProcessor.GeneratePickDetail(trackDetails, rstockups);
                            }

                            allocationProcessor.SetProcessData(pickdatas);
                            allocationProcessor.Exceute(shippingOrderId);
                            // Lot ids of the allocated picks, in PickDetails order.
                            var lotIds = allocationProcessor.PickDetails.Select(s => s.LOT).ToList();

                            // The lots are loaded into the cache first; InvLots and the pick
                            // processor's lot attributes are then both built from it in the same
                            // order as lotIds.
                            cacheLotData.InitNew(lotIds);
                            options.InvLots = lotIds.Select(s => cacheLotData.GetInvLot(s)).ToList();
                            pickProcessor.SetLotAttributes(lotIds.Select(s => cacheLotData.GetLot(s)).ToList());

                            pickProcessor.SetStockups(
                                stockupProcessor.ToShippingWaveStockup(stockupProcessor.GetStockups()),
                                stockupProcessor.GetStockups());
                            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                            pickProcessor.Exceute(shippingOrderId);

                            // If the outer lock expired while this order was processed, throwing
                            // here skips the commit, so the catch resets the order's changes and
                            // records "N".
                            if (lockManager.IsExpired)
                            {
                                throw new BusinessException("备货拣货超时");
                            }

                            AppServiceCommon.Commit(this);

                            result.Add(new DTO.Other.SyncResult
                            {
                                IS_OK = "Y",
                                ShippingOrderId = shippingOrderId,
                            });
                            AddWaveId(pickProcessor.Order.WAVE_ID);
                        }

                    }
                    catch (Exception e)
                    {
                        // Unlike ExecuteStockupDetailConfirm, only the unit of work is reset here,
                        // not the order cache; the next order's Register replaces the registered
                        // order.
                        result.Add(new DTO.Other.SyncResult
                        {
                            IS_OK = "N",
                            ShippingOrderId = shippingOrderId,
                            ERROR_MSG = e.Message,
                        });
                        LogEx.LogInfo("备货拣货出错");
                        LogEx.LogError(e);
                        UnitOfWorkWrap.Reset();
                    }


                    // An expired lock ends the loop, so later orders get no result entry at all.
                    // For example, if the lock expires during the third of five orders, there are
                    // three entries and the third is "N".
                    if (lockManager.IsExpired)
                    {
                        break;
                    }
                }

                //启动异步任务
                new TaskContextWithWh(Unity).RunAsync(taskUnity => { taskUnity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SendEventLog(taskUnity); });
                //保存之后 更新波次相关信息
                UpdateWave(WaveIds);
                return result;
            });
        }

        /// <summary>
        /// Builds the highest pick SEQ_NO per order from the cached picks, treating null as 0. For
        /// example, picks of order A with SEQ_NO 1, 3 and null give A → 3, and all-null values give
        /// A → 0. It then loads the order's shipping_detail_lot rows for lineIds and hands both to
        /// InitData.
        /// </summary>
        private void PrepareCacheData(CrudRepositoryBase repo, CacheShippingOrderRelatedData shippingRelatedData, string shippingOrderId, string ownerId, string[] skuIds, decimal[] lineIds)
        {
            var maxSeqNos = shippingRelatedData.GetPicks()
                .GroupBy(n => n.SHIPPING_ORDER_ID)
                .Select(n => new { SHIPPING_ORDER_ID = n.Key, SEQ_NO = n.Max(m => m.SEQ_NO) })
                .ToList()
                .ToDictionary(n => n.SHIPPING_ORDER_ID, n => n.SEQ_NO.GetValueOrDefault());
            var detailLots = repo.GetByQuery<Model.Models.shipping_detail_lot>(
                n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID), true, true);
            shippingRelatedData.InitData(null, null, null, null, null, null, null, null, null, detailLots, null, maxSeqNos, null, null);
        }

        /// <summary>
        /// 生成拣货单 确认备货
        /// </summary>
        /// <param name="shippingOrderId">出库单id</param>
        /// <param name="skuId">商品编码</param>
        /// <param name="toInvKey"></param>
        public void ManualStockupConfirm(string shippingOrderId, string skuId, InvKeyDTO toInvKey = null)
        {
            var stockupProcessor = Unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
            var allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
            var pickProcessor = Unity.Resolve<Processor.OrderProcessor.PickProcessor>();
            // Registered before the locks so that the order's SKU_OWNER_ID is available for the
            // "AutoAllocate" key; if the order is not found, that key part is null.
            var cacheOrder = Unity.Resolve<CacheShippingOrderRelatedData>();
            cacheOrder.Register(shippingOrderId);
            //分配加锁 跟随出库单id

            using (var allocateLock =
                   QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", cacheOrder.GetOrder()?.SKU_OWNER_ID,
                       robj: skuId))
            using (var pickLock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, robj: skuId))
            {
                allocateLock.SetWhId(CommonMethod.GetWhGid(Unity));
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                // The allocate lock is taken before the pick lock, and both stay held until the
                // whole confirm, including the commit and UpdateWave, has finished.
                allocateLock.Lock();
                pickLock.Lock();
                // With no generator set by the caller, the order's stock-up lines of the SKU that are not done yet
                // (New 10, part picked 20 as the stock-up processor's SQL stores it, or PartStockup) are confirmed whole
                // (DefaultGenerateShippingStockupDetail).
                if (generateShippingStockup == null)
                {
                    int[] uncompletedStockupStatus = { (int)DTO.Enum.ShippingStockupStatus.New, (int)DTO.Enum.ShippingStockupStatus.Part, DTO.Enum.OrderStockupStatus.PartStockup };
                    var defaultGenerate = new Processor.GenerateShippingStockupProcess.DefaultGenerateShippingStockupDetail();
                    // Only rows with STOCKUP_QTY above zero are given to the default generator.
                    defaultGenerate.Init(Unity.Resolve<CrudRepositoryBase>().GetByQuery<Model.Models.shipping_stockup_detail>(n =>
                        n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId && uncompletedStockupStatus.Contains(n.STOCKUP_STATUS_SC) && n.STOCKUP_QTY > 0));
                    generateShippingStockup = defaultGenerate;
                }
                // Pairs of stock-up row and quantity; an empty list throws before the atomic
                // counter or any order data is touched.
                var stockups = generateShippingStockup.GetProcessData();
                CheckHasStockups(stockups);
                // The order lines these rows refer to; Fill loads every live line, but only these
                // are passed to GeneratePickDetail.
                var orderLineIds = stockups.Select(p => p.Key.ORDER_LINE_ID).Distinct().ToList();
                using (var quantumCache = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<DTO.Enum.OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                {
                    quantumCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    quantumCache.Init(shippingOrderId);
                    quantumCache.Increment();

                    var details = new List<Model.Models.shipping_order_detail>();
                    var invalidStatus = new int[]
                    {
                        DTO.Enum.CommonStatus.Cancelled,
                        DTO.Enum.CommonStatus.Closed,
                    };
                    cacheOrder.Fill(
                        new List<string> { shippingOrderId },
                        new List<Model.Models.shipping_order>(),
                        new List<Model.Models.shipping_process>(),
                        new List<Model.Models.shipping_process_list>(),
                        details,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        // Every live line of the order is read, not only the SKU's: the processors work out the order's
                        // status and steps from the lines they hold, so a first SKU confirmed alone would otherwise mark
                        // the whole order picked and its pick step complete.
                        detailFilter: n => !invalidStatus.Contains(n.ORDER_STATUS_SC)
                    );

                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单明细数据");
                    }

                    // A preset _options is used and modified in place; otherwise fresh defaults
                    // are built.
                    var options = _options ?? InitOptions();
                    options.IsExecuteDetailTimestamp = false;
                    options.ProhibitUpdateOrder = false;
                    allocationProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                    pickProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                    pickProcessor.SetIsProcessIgnoreStatus(true);

                    InitProcess(stockupProcessor, options);
                    InitProcess(allocationProcessor,
                        new ShippingOrderAllocationOptions { IsNotReloadDetail = true, IsRecordAlreadyAllocateInvs = true });
                    InitProcess(pickProcessor, options);
                    // Commits are held back from here until AppServiceCommon.Commit near the end,
                    // after the pick and the hooks have run.
                    UnitOfWorkWrap.ProhibitCommit();
                    cacheOrder.Register(shippingOrderId);

                    List<DTO.Query.ShippingPickDetailQueryDTO> pick = null;
                    if (cacheOrder.GetOrder() != null)
                    {
                        // Only the referenced lines become pick requests, while the other lines
                        // stay in the cache for the processors' status and step work.
                        var dets = cacheOrder.GetDetails().Where(n => orderLineIds.Contains(n.LINE_ID)).ToList();
                        pick = stockupProcessor.GeneratePickDetail(dets, stockups, toInvKey, shippingStockupExtra);
                    }
                    // Pick requests are appended for NowPickDatas before allocation runs, so they
                    // stay in that list even if the later steps throw.
                    _nowPickDatas.AddRange(pick);
                    allocationProcessor.SetProcessData(pick);
                    allocationProcessor.Exceute(shippingOrderId);
                    // Quantities of repeated rows are summed per stock-up row; for example, (row
                    // A, 3) and (row A, 2) become A → 5 before conversion to wave stock-ups.
                    pickProcessor.SetStockups(
                        stockupProcessor.ToShippingWaveStockup(stockups.GroupBy(n => n.Key).ToDictionary(n => n.Key, n => n.Sum(m => m.Value))),
                        stockupProcessor.GetStockups());
                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                    pickProcessor.Exceute(shippingOrderId);
                    // Both hooks receive allocation's PickDetails and run before the commit.
                    shippingStockupExtra?.GetExtraMethod(allocationProcessor.PickDetails);
                    additionalProcess?.Exceute(allocationProcessor.PickDetails);
                    AppServiceCommon.Commit(this);
                    // Only the single wave of this order is updated, after the commit and while
                    // both locks are still held.
                    UpdateWave(pickProcessor.Order.WAVE_ID);
                }
            }
        }
        /// <summary>
        /// 手动获取播种刷新
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> NowPickDatas
        {
            // Returns the live list rather than a copy, so callers see later additions and can
            // modify it.
            get { return _nowPickDatas; }
        }
        private void CheckHasStockups(List<RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal>> stockups)
        {
            // Called before any processing, so an empty generator result fails the whole call with
            // a business error.
            if (!stockups.Any())
            {
                throw new BusinessException("没有需要拣货的备货数据");
            }
        }
        /// <summary>
        /// 生成拣货单 手动预览备货
        /// </summary>
        /// <param name="shippingOrderId">出库单号</param>
        /// <param name="stockUpDic">子件数据</param>
        /// <param name="udf">用户增自定义字段类型的扩展</param>
        public void ManualStockupConfirm(string shippingOrderId,
            Dictionary<SCM.WMS7.Model.Models.shipping_stockup_detail, decimal> stockUpDic, InvKeyDTO toInvKey = null, UDFSettingDTO udf = null, IShippingStockupDetailExtra extraConditionBuild = null)
        {
            var repo = Unity.Resolve<CrudRepositoryBase>();
            var stockupProcessor = Unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
            var allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
            var pickProcessor = Unity.Resolve<Processor.OrderProcessor.PickProcessor>();
            var cacheOrder = Unity.Resolve<CacheShippingOrderRelatedData>();
            //分配加锁 跟随订单号
            var skus = stockUpDic.Keys.Select((p) => p.SKU_ID).Distinct().ToList();
            // Order lines referenced by the given rows; only these are turned into pick requests
            // below.
            var orderLineIds = stockUpDic.Keys.Select((p) => p.ORDER_LINE_ID).Distinct().ToList();
            // The owner comes from the first key and is used for every SKU lock; an empty
            // dictionary makes FirstOrDefault return null and throws here, before any lock is
            // taken.
            var owner = stockUpDic.Keys.FirstOrDefault().SKU_OWNER_ID ?? stockUpDic.Keys.FirstOrDefault().OWNER_ID;
            // One manager is re-initialised and locked with NoWait for each distinct SKU, so all
            // the SKUs are held under the one owner before any data is read.
            using var allocateLock = QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate");
            allocateLock.SetExpireTime(10000);
            allocateLock.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var sku in skus)
            {
                allocateLock.Init(owner, retryscondition: QuantumLockManagerProxy.LockCondition.NoWait, robj: sku);
                allocateLock.Lock();
            }
            using var pickLock = QuantumLockManagerProxy.GetQuantumLockManager("Pick");
            pickLock.SetExpireTime(10000);
            pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
            foreach (var sku in skus)
            {// 加了这个锁后允许同一订单 通过不同sku生成捡货单
                pickLock.Init(shippingOrderId, retryscondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, robj: sku);
                pickLock.Lock();
            }
            using (var quantumCache = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<DTO.Enum.OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
            {
                quantumCache.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumCache.Init(shippingOrderId);
                quantumCache.Increment();

                var details = new List<Model.Models.shipping_order_detail>();
                var invalidStatus = new int[]
                {
                        DTO.Enum.CommonStatus.Cancelled,
                        DTO.Enum.CommonStatus.Closed,
                };

                cacheOrder.Fill(
                    new List<string> { shippingOrderId },
                    new List<Model.Models.shipping_order>(),
                    new List<Model.Models.shipping_process>(),
                    new List<Model.Models.shipping_process_list>(),
                    details,
                    new List<Model.Models.shipping_trade_partner>(),
                    new List<Model.Models.shipping_transport>(),
                    null,
                    null,
                    null,
                    null,
                    null,
                    // Every live line of the order is read (see the single-SKU overload).
                    detailFilter: n => !invalidStatus.Contains(n.ORDER_STATUS_SC)
                );

                if (!details.Any())
                {
                    throw new BusinessException("没有需要处理的订单数据");
                }

                // This overload always starts from fresh defaults and ignores any options set
                // through SetShippingOrderOptions.
                var options = InitOptions();
                options.IsExecuteDetailTimestamp = false;
                options.ProhibitUpdateOrder = false;
                //防止第二次生成捡货单的时候 库存被第一次分配的库存冻住
                allocationProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                pickProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                pickProcessor.SetIsProcessIgnoreStatus(true);

                InitProcess(stockupProcessor, options);
                InitProcess(allocationProcessor,
                    new ShippingOrderAllocationOptions { IsNotReloadDetail = true, IsRecordAlreadyAllocateInvs = true });
                InitProcess(pickProcessor, options);

                UnitOfWorkWrap.ProhibitCommit();
                cacheOrder.Register(shippingOrderId);

                List<DTO.Query.ShippingPickDetailQueryDTO> pick = null;
                if (cacheOrder.GetOrder() != null)
                {
                    var dets = cacheOrder.GetDetails().Where(n => orderLineIds.Contains(n.LINE_ID)).ToList();
                    // The dictionary is converted to the pair-list form GeneratePickDetail takes;
                    // extraConditionBuild is passed here in place of the shippingStockupExtra
                    // field.
                    var kv = stockUpDic.Select(s => new RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal>(s.Key, s.Value)).ToList();
                    pick = stockupProcessor.GeneratePickDetail(dets, kv, toInvKey, extraConditionBuild);
                }

                // When udf is given, every pick request is extended with the "PICK_" prefix before
                // allocation reads it.
                if (udf != null)
                {
                    foreach (var d in pick)
                    {
                        d.Extend(udf, "PICK_");
                    }
                }
                allocationProcessor.SetProcessData(pick);
                allocationProcessor.Exceute(shippingOrderId);
                // The dictionary keys are already distinct, so the rows go straight to conversion
                // without the summing the other overloads do.
                pickProcessor.SetStockups(stockupProcessor.ToShippingWaveStockup(stockUpDic),
                    stockupProcessor.GetStockups());
                pickProcessor.SetProcessData(allocationProcessor.PickDetails);

                pickProcessor.Exceute(shippingOrderId);
                // Here the hooks receive the pick processor's PickDetails, whereas the single-SKU
                // overload passes allocation's.
                shippingStockupExtra?.GetExtraMethod(pickProcessor.PickDetails);
                additionalProcess?.Exceute(pickProcessor.PickDetails);
                AppServiceCommon.Commit(this);
                UpdateWave(pickProcessor.Order.WAVE_ID);
            }
        }

        /// <summary>
        /// 设置是为波次捡货
        /// </summary>
        /// <param name="isWavePickTask"></param>
        public void SetWavePickTask(bool isWavePickTask)
        {
            // Read only by the wave overload of ManualStockupConfirm, which hands it to the
            // allocation processor.
            this.isWavePickTask = isWavePickTask;
        }

        /// <summary>
        /// 新版波次拣货备货整单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="skuId"></param>
        /// <param name="lockInvKey"></param>
        /// <param name="toInvKey"></param>
        public void ManualStockupConfirm(List<string> shippingOrderIds, string skuId, string lockInvKey, InvKeyDTO toInvKey = null)
        {
            var repo = Unity.Resolve<CrudRepositoryBase>();
            //分配加锁 跟随出库单id
            using (var allocateLock =
                   QuantumLockManagerProxy.GetQuantumLockManager("AutoAllocate", "", robj: skuId, otherInfoStr: lockInvKey))
            {
                // The allocate lock is keyed by SKU plus lockInvKey with an empty owner, so it
                // covers the SKU across all the orders in this call.
                var workId = CommonMethod.GetWhGid(Unity);
                allocateLock.SetWhId(workId);
                allocateLock.Lock();

                var stockupProcessor = Unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
                var allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
                var pickProcessor = Unity.Resolve<Processor.OrderProcessor.PickProcessor>();
                var cacheOrder = Unity.Resolve<CacheShippingOrderRelatedData>();

                // Collects the distinct, non-empty WAVE_ID values of processed orders for the
                // final UpdateWave call.
                var ownerIds = new List<string>();

                using (var pickLock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", "", robj: skuId))
                {
                    pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var shippingOrderId in shippingOrderIds)
                    {
                        // The pick lock is re-initialised for each order with one retry, so it
                        // holds every order for this SKU before any data is loaded.
                        pickLock.Init(shippingOrderId, retryscondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        pickLock.Lock();
                    }

                    using (var quantumCache = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<DTO.Enum.OrderOperationDesc>("ShippingOrderManualProcessing", ""))
                    {
                        quantumCache.SetWhId(workId);
                        foreach (var shippingOrderId in shippingOrderIds)
                        {
                            // Each order's counter is selected and then incremented.
                            quantumCache.Init(shippingOrderId);
                            quantumCache.Increment();
                        }

                        preProcess?.Exceute();


                        UnitOfWorkWrap.ProhibitCommit();

                        var details = new List<Model.Models.shipping_order_detail>();
                        var invalidStatus = new int[] {
                        DTO.Enum.CommonStatus.Cancelled,
                        DTO.Enum.CommonStatus.Closed,
                     };
                        // Only lines of this one SKU, across all the given orders and excluding
                        // cancelled or closed orders, are loaded.
                        cacheOrder.Fill(
                           shippingOrderIds,
                           new List<Model.Models.shipping_order>(),
                           new List<Model.Models.shipping_process>(),
                           new List<Model.Models.shipping_process_list>(),
                           details,
                           new List<Model.Models.shipping_trade_partner>(),
                           new List<Model.Models.shipping_transport>(),
                           new List<Model.Models.shipping_udf>(),
                           new List<Model.Models.shipping_stockup_detail>(),
                           new List<Model.Models.shipping_equipment_detail>(),
                           new List<Model.Models.shipping_pick_detail>(),
                           null,
                           detailFilter: n => !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.SKU_ID == skuId
                       );
                        if (!details.Any())
                        {
                            throw new BusinessException("没有需要处理的订单明细数据");
                        }
                        //当批量生成捡货单时 清空阻塞环节 可用的库存会超出实际可用的库存
                        var options = _options ?? InitOptions();
                        options.IsExecuteDetailTimestamp = false;
                        options.ProhibitUpdateOrder = false;
                        //全程锁库存
                        options.IsAlwaysKeepInvUsed = true;
                        // Set on the options object shared by the stock-up and pick processors,
                        // together with IsAlwaysKeepInvUsed above.
                        options.IsSendMessageEnableSequence = true;
                        allocationProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                        pickProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;

                        //获取订单主人 必须不能为空
                        var order = details.First();
                        // All orders are cached and allocated under the owner of the first loaded
                        // line, with SKU_OWNER_ID falling back to OWNER_ID.
                        var ownerId = order.SKU_OWNER_ID ?? order.OWNER_ID;
                        var cacheData = Unity.Resolve<CacheOwnerInfo>();
                        var cacheRuleInfo = Unity.Resolve<Cache.CacheRuleInfo>();
                        cacheData.CacheOutboundSkuInfos(ownerId, new[] { skuId });
                        cacheData.CacheAllocateRuleInfo(cacheRuleInfo, ownerId, new[] { skuId });

                        allocationProcessor.SetOwnerData(cacheData);
                        allocationProcessor.SetRuleData(cacheRuleInfo);
                        allocationProcessor.SetWavePickTask(isWavePickTask);
                        pickProcessor.SetIsProcessIgnoreStatus(true);
                        InitProcess(stockupProcessor, options);
                        // Serial handling is skipped unless the SKU rule has IS_SERIAL "Y"; a
                        // missing rule gives null, which also means the serial is ignored.
                        InitProcess(allocationProcessor,
                            new ShippingOrderAllocationOptions
                            {
                                IsNotReloadDetail = true,
                                IsRecordAlreadyAllocateInvs = true,
                                IsIgnoreSerial = "Y" !=
                            cacheData.GetSkuRule(ownerId, skuId)?.IS_SERIAL,
                                IsUsingStockupUpdateInfo = options.IsUsingStockupUpdateInfo
                            });
                        InitProcess(pickProcessor, options);
                        InitProcess(pickProcessor, new ShippingOrderAllocationOptions
                        {
                            IsNotReloadDetail = true,
                            IsIgnoreSerial = "Y" !=
                            cacheData.GetSkuRule(ownerId, skuId)?.IS_SERIAL,
                            IsUsingStockupUpdateInfo = options.IsUsingStockupUpdateInfo
                        });
                        pickProcessor.SetOwnerData(cacheData);
                        pickProcessor.SetRuleData(cacheRuleInfo);

                        // Gathers the pick details of every order, for the hooks and the single
                        // commit after the loop.
                        var pickdata = new List<Model.Models.shipping_pick_detail>();
                        var allPickData = new List<RepeatKeyValuePair<Model.Models.shipping_stockup_detail, decimal>>();

                        // Orders for which the generator returns no pairs are skipped entirely,
                        // with no allocation or pick.
                        foreach (var shippingOrderId in shippingOrderIds)
                        {
                            //按需重载订单
                            cacheOrder.Register(shippingOrderId);
                            var pair = generateShippingStockupByOrder.GetProcessData(shippingOrderId);
                            if (pair.Any())
                            {
                                allPickData.AddRange(pair);
                                // These are the stock-up rows' own LINE_IDs, used to select the
                                // cached stock-up details handed to SetStockups.
                                var stockupLineIds = pair.Select(s => s.Key.LINE_ID).Distinct().ToList();
                                try
                                {
                                    List<DTO.Query.ShippingPickDetailQueryDTO> pick = null;
                                    if (cacheOrder.GetOrder() != null)
                                    {
                                        // All cached details of the order are passed, since Fill
                                        // has already narrowed them to this SKU.
                                        var dets = cacheOrder.GetDetails();
                                        stockupProcessor.SetRelatedData(cacheOrder);

                                        pick = stockupProcessor.GeneratePickDetail(dets, pair, toInvKey, shippingStockupExtra);
                                    }
                                    _nowPickDatas.AddRange(pick);

                                    allocationProcessor.SetProcessData(pick);
                                    allocationProcessor.Exceute(shippingOrderId);

                                    pickProcessor.SetStockups(
                                        stockupProcessor.ToShippingWaveStockup(pair.GroupBy(n => n.Key).ToDictionary(n => n.Key, n => n.Sum(m => m.Value))),
                                        cacheOrder.GetStockupDetails(q => stockupLineIds.Contains(q.LINE_ID)));
                                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);

                                    pickProcessor.Exceute(shippingOrderId);
                                    pickdata.AddRange(pickProcessor.PickDetails);
                                    var waveid = cacheOrder.GetOrder().WAVE_ID;
                                    // Each wave id is recorded once, and empty wave ids are not
                                    // recorded.
                                    if (!string.IsNullOrEmpty(waveid) && !ownerIds.Contains(waveid))
                                    {
                                        ownerIds.Add(waveid);
                                    }
                                }
                                catch (Exception e)
                                {
                                    // The stack trace is logged and the exception rethrown, so one
                                    // failing order aborts the whole batch before the commit and
                                    // none of the orders is written.
                                    LogEx.LogError($"波次拣货备货失败:{e.StackTrace}");
                                    throw;
                                }

                            }
                        }
                        // Checked only after the loop, so if no order had stock-up pairs the call
                        // throws here without committing.
                        CheckHasStockups(allPickData);
                        //可以自定义额外逻辑处理
                        shippingStockupExtra?.GetExtraMethod(pickdata);
                        additionalProcess?.Exceute(pickdata);
                        // All orders are written in one commit, and the event-log task is started
                        // by the completion callback only after that commit.
                        AppServiceCommon.Commit(this, completedFunc: () =>
                        {
                            ScopedTask.Run(taskUnity =>
                            {
                                taskUnity.Resolve<SCM.WMS7.Service.Tools.MessageTool>().SendEventLog(taskUnity);
                            });
                        });
                    }
                    // Runs after the atomic-counter scope has closed but while the pick and
                    // allocate locks are still held.
                    UpdateWave(ownerIds);
                }
            }
        }

        public void SetShippingOrderOptions(ShippingOrderOptions options)
        {
            _options = options;
        }

        public void SetIsShipped(bool isShipped)
        {
            this.isShipped = isShipped;
        }

        /// <summary>
        /// 一键发货
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="toInvKey"></param>
        public void OneClickShipping(List<string> shippingOrderIds, InvKeyDTO toInvKey = null)
        {
            // The flag makes ManualConfirm also run the shipping processor; it is cleared again
            // once ManualConfirm returns.
            isShipped = true;
            ManualConfirm(shippingOrderIds, toInvKey);
            isShipped = false;
        }

        /// <summary>
        /// 整单确认备货 生成拣货单
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        /// <param name="toInvKey"></param>
        public void ManualConfirm(List<string> shippingOrderIds, InvKeyDTO toInvKey = null)
        {
            var stockupProcessor = Unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
            var allocationProcessor = Unity.Resolve<Processor.OrderProcessor.AllocationProcessor>();
            var pickProcessor = Unity.Resolve<Processor.OrderProcessor.PickProcessor>();
            Processor.OrderProcessor.ShippingProcessor shippingProcessor = null;
            var cacheOrder = Unity.Resolve<CacheShippingOrderRelatedData>();

            // The pick lock is re-initialised with NoWait for each given order, and all of them
            // are held before the stock-up data is read.
            using (var pickLock = QuantumLockManagerProxy.GetQuantumLockManager("Pick", null, null, QuantumLockManagerProxy.LockCondition.NoWait))
            {
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    pickLock.Init(shippingOrderId, null, QuantumLockManagerProxy.LockCondition.NoWait);
                    pickLock.Lock();
                }
                // The processed orders come from these stock-up rows, so an order in
                // shippingOrderIds with no rows is only locked and counted.
                var stockupsDic = generateShippingStockup.GetProcessData();
                CheckHasStockups(stockupsDic);
                using (var quantumCache = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<DTO.Enum.OrderOperationDesc>("ShippingOrderManualProcessing"))
                {
                    quantumCache.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var shippingOrderId in shippingOrderIds)
                    {
                        quantumCache.Init(shippingOrderId);
                        quantumCache.Increment();
                    }

                    // The distinct order ids found in the stock-up rows; these, not the argument
                    // list, drive the load and the loop.
                    var orderIds = stockupsDic.Select(p => p.Key.SHIPPING_ORDER_ID).Distinct().ToList();
                    var details = new List<Model.Models.shipping_order_detail>();
                    var invalidStatus = new int[]
                    {
                        DTO.Enum.CommonStatus.Cancelled,
                        DTO.Enum.CommonStatus.Closed,
                    };
                    cacheOrder.Fill(
                        orderIds,
                        new List<Model.Models.shipping_order>(),
                        new List<Model.Models.shipping_process>(),
                        new List<Model.Models.shipping_process_list>(),
                        details,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        detailFilter: n => !invalidStatus.Contains(n.ORDER_STATUS_SC)
                    );

                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单明细数据");
                    }

                    var options = InitOptions();
                    // Fresh options for every call; the whole-detail flag and the always-kept
                    // inventory use apply to both the stock-up and pick processors.
                    options.IsDealWhloleDetail = true;
                    options.IsExecuteDetailTimestamp = false;
                    options.ProhibitUpdateOrder = false;
                    options.IsAlwaysKeepInvUsed = true;
                    allocationProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                    pickProcessor.SkipStep = (int)DTO.Enum.OrderOptionStep.Pick;
                    pickProcessor.SetIsProcessIgnoreStatus(true);

                    InitProcess(stockupProcessor, options);
                    InitProcess(allocationProcessor,
                        new ShippingOrderAllocationOptions { IsNotReloadDetail = true, IsRecordAlreadyAllocateInvs = true });
                    InitProcess(pickProcessor, options);

                    // The shipping processor is resolved and set up only for OneClickShipping; it
                    // turns on message sequencing on the shared options.
                    if (isShipped)
                    {
                        shippingProcessor = Unity.Resolve<Processor.OrderProcessor.ShippingProcessor>();
                        options.IsSendMessageEnableSequence = true;
                        InitProcess(shippingProcessor, options);
                    }

                    // A single unit of work covers every order, and it is written once by the
                    // commit after the loop.
                    UnitOfWorkWrap.ProhibitCommit();
                    var pickdata = new List<Model.Models.shipping_pick_detail>();
                    foreach (var shippingOrderId in orderIds)
                    {
                        //按需重载订单
                        cacheOrder.Register(shippingOrderId);
                        List<DTO.Query.ShippingPickDetailQueryDTO> pick = null;
                        // The stock-up pairs belonging to this order, taken from the full
                        // generator result.
                        var pair = stockupsDic.Where(w => w.Key.SHIPPING_ORDER_ID == shippingOrderId).ToList();
                        if (cacheOrder.GetOrder() != null)
                        {
                            var dets = cacheOrder.GetDetails();
                            pick = stockupProcessor.GeneratePickDetail(dets, pair, toInvKey, shippingStockupExtra);
                        }

                        allocationProcessor.SetProcessData(pick);
                        allocationProcessor.Exceute(shippingOrderId);

                        pickProcessor.SetStockups(
                            stockupProcessor.ToShippingWaveStockup(pair.GroupBy(n => n.Key).ToDictionary(n => n.Key, n => n.Sum(m => m.Value))),
                            stockupProcessor.GetStockups());
                        pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                        pickProcessor.Exceute(shippingOrderId);
                        shippingStockupExtra?.GetExtraMethod(allocationProcessor.PickDetails);
                        if (shippingProcessor != null)
                        {
                            // Shipping consumes the same allocated PickDetails right after
                            // picking, within the same uncommitted unit of work.
                            shippingProcessor.SetProcessData(allocationProcessor.PickDetails);
                            shippingProcessor.Exceute(shippingOrderId);
                        }
                        // Allocation's PickDetails for every order are gathered for the
                        // additionalProcess hook, which runs once before the commit.
                        pickdata.AddRange(allocationProcessor.PickDetails);
                        AddWaveId(pickProcessor.Order.WAVE_ID);
                    }

                    additionalProcess?.Exceute(pickdata);
                    AppServiceCommon.Commit(this);
                    // The waves of all processed orders are updated.
                    UpdateWave(WaveIds);
                }
            }
        }
    }
}
