/*
 * Runs batch allocation, allocation cancel, confirmation and confirmation cancel for an outbound
 * transfer order, and creates orders with an optional create-and-confirm in one call. Each
 * Auto*AsPossible method registers the order's cached related data, then gives
 * OtransferProcessAsPossible four delegates: one that queries line ids or pick GUIDs, one that
 * groups rows by SKU, one that caches SKU info per group and one that processes a batch under a
 * per-SKU lock and returns its quantity. OtransferProcessAsPossible holds an order-level lock and
 * runs the batches through BatchProcess or BatchProcessWholeOrder, which commit batch by batch. It
 * then updates the order header with the summed quantity and reports SyncResult rows marked "Y" or
 * "N".
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvOtransfer;
using SCM.WMS7.Service.Inv;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using System.Linq;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using System.Linq.Expressions;
using FunctionStatusProxyService;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Common.EFEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public class InvOtransferAppService : AppServiceBase
    {
        #region 字段，属性

        /// <summary>
        /// Set through SetOptions and passed on to InvOtransferServiceNew in OneClickConfirm,
        /// Create and OneKeyConfirm; if SetOptions is never called, those calls receive null.
        /// </summary>
        private InvOTransferOptions options;
        private IDataProcessor<inv_otransfer_opick_detail> additionalProcess;
        #endregion

        public void SetAdditionalProcess(IDataProcessor<inv_otransfer_opick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public InvOtransferAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Prepares the processor passed to OtransferProcessAsPossible: it gets the cached related
        /// data, order updates are not ignored, and auto-commit is off, so every commit comes from
        /// this service. The processor must have RelatedData before UpdateOtranfer calls
        /// RelatedData.Reload on it.
        /// </summary>
        protected void InitProcess(InvOtransferFlowAbstratorProcessor processor)
        {
            var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
            processor.SetRelatedData(relatedData);
            processor.SetIgnoreUpdateOrder(false);
            processor.SetIsAutoCommit(false);
        }

        /// <summary>
        /// Shared driver for the Auto*AsPossible methods. Calls run in this order: lock the order,
        /// record the description, get the ids, batch them, then update the header. The returned
        /// list holds one "N" row per failed batch and, if any quantity was processed, one order
        /// row. That row is "N" when the header update fails.
        /// </summary>
        public List<SyncResult> OtransferProcessAsPossible<T, T2>(string otransferId, string processDescr, Func<List<T2>> getProcessLineIdFunc, Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc, Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, InvOtransferFlowAbstratorProcessor processor, bool isWholeOrderProcess = false, bool isDetached = false)
        {
            var global = new List<SyncResult>();
            // The lock key is the process name plus the order id. NoWait is passed as the lock
            // condition, so this lock is aimed at a second run on the same order rather than at
            // making it wait.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransferProcessing", otransferId,
                lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetExpireTime(1800000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();
                var cacheManager = Unity.Resolve<CacheManagerEx>();
                // Stores the description under the same cache key that GetConcurrencyMsg reads.
                // This makes the message built for a batch name the operation in progress. The
                // entry lives only as long as the lock's ExpireSecondTime.
                cacheManager.Set(new[] {"InvOtransferProcessingDescr", otransferId}, processDescr,
                    quantumLockManager.ExpireSecondTime);
                var lineIds = getProcessLineIdFunc.Invoke();
                // An empty id list ends the call before InitProcess or any batch runs. The caller
                // gets a single "N" row saying there is nothing to process.
                if (!lineIds.Any())
                {
                    global.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = otransferId,
                        ERROR_MSG = "没有需要处理的信息"
                    });
                    return global;
                }

                InitProcess(processor);
                // dynamic because both batch methods return an anonymous object. ProcessResult and
                // TotalQty are resolved at run time, so renaming either property there breaks this
                // code only when it runs, not when it compiles.
                dynamic batchResult;
                if (isWholeOrderProcess)
                {
                    // In whole-order mode the caller's isDetached flag decides detached commits.
                    UnitOfWorkWrap.SetDetachedCommitted(isDetached);
                    batchResult = BatchProcessWholeOrder(otransferId, lineIds, processGroupFunc, batchProcessFillAction,
                        batchProcessFunc,
                        cacheManager, quantumLockManager.ExpireSecondTime);
                    global.AddRange(batchResult.ProcessResult);
                }
                else
                {
                    // Detached commits switch on only for large jobs. For example, 250 ids give
                    // true and 150 ids give false. The flag is reset right after the batches, so
                    // UpdateOtranfer runs with the normal setting.
                    UnitOfWorkWrap.SetDetachedCommitted(lineIds.Count > 200);
                    batchResult = BatchProcess(otransferId, lineIds, processGroupFunc, batchProcessFillAction,
                        batchProcessFunc,
                        cacheManager, quantumLockManager.ExpireSecondTime);
                    global.AddRange(batchResult.ProcessResult);
                    UnitOfWorkWrap.ResetDetachedCommitted();
                }

                // The "Y" result is added before the header update. If UpdateOtranfer fails, it
                // is turned into an "N" result for the order.
                if (batchResult.TotalQty > 0)
                {
                    var orderResult = new SyncResult
                    {
                        IS_OK = "Y",
                        DATA_ID = otransferId
                    };
                    global.Add(orderResult);
                    if (!UpdateOtranfer(otransferId, batchResult.TotalQty, processor))
                    {
                        orderResult.IS_OK = "N";
                        orderResult.ERROR_MSG = "更新主单[" + otransferId + "]失败";
                        return global;
                    }
                }
            }

            return global;
        }

        /// <summary>
        /// Returns false instead of throwing, so OtransferProcessAsPossible can turn the order row
        /// into "N" while keeping the batch results. Reload refreshes the related data before the
        /// header is recalculated, so the update sees what the batches have already committed.
        /// </summary>
        protected bool UpdateOtranfer(string otransferId, decimal totalQty,
            InvOtransferFlowAbstratorProcessor processor)
        {
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                processor.RelatedData.Reload();
                processor.UpdateOtransferOrder(totalQty);
                this.Commit();
            }
            catch (Exception e)
            {
                LogEx.LogError($"更新主单[{otransferId}]失败:" + e.JsonSerializer(false));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the message that goes with each batch commit: the order id and the description
        /// stored by OtransferProcessAsPossible. When no description is cached, a fixed
        /// manual-operation text is used. Both the description and the final string go through R().
        /// </summary>
        protected static string GetConcurrencyMsg(string moveId, CacheManagerEx cacheManager)
        {
            return string.Format("{0}正在执行{1},请重试", moveId,
                (cacheManager.Get<string>(new[] {"InvOtransferProcessingDescr", moveId}) ?? "手工操作")
                .R()).R();
        }

        /// <summary>
        /// Per-batch mode, used when only some lines are targeted. Each SKU group is filled once by
        /// batchProcessFillAction, then taken in slices from the BatchProcess&lt;T&gt; helper
        /// (built with max 100) until IsProcessEnd. Every slice is committed on its own. A failed
        /// slice rolls back only its own changes and adds an "N" row. The loop then carries on with
        /// the next slice.
        /// </summary>
        protected dynamic BatchProcess<T, T2>(string receiptId, List<T2> processLineIds,
            Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc,
            CacheManagerEx cacheManager, int expireSecondTime)
        {
            var global = new List<SyncResult>();
            var owner = Unity.Resolve<CacheOwnerInfo>();
            decimal totalQty = 0;
            var operationDescri = GetConcurrencyMsg(receiptId, cacheManager);
            var startDateTime = DateTime.Now;
            const int max = 100;
            var groups = processGroupFunc.Invoke(processLineIds);
            foreach (var g in groups)
            {
                var hasTimeout = false;
                var ls = g.ToList();
                batchProcessFillAction.Invoke(ls);
                var searcher = new BatchProcess<T>(ls, max);
                while (!searcher.IsProcessEnd)
                    try
                    {
                        decimal batchQty;
                        var processData = searcher.GetProcessData();
                        // Before any change, the atomic cache entry for this order is checked with
                        // MakesureNoUsing (RetryOneTimes). The operator description read from the
                        // manual-processing key goes with that check. The entry is disposed before
                        // the batch runs.
                        using (var atomicCacheManager = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<InvOperationDesc>(
                            "InvOtransferProcessingDescr",
                            receiptId))
                        {
                            atomicCacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                            atomicCacheManager.SetOperatorDescr(
                                cacheManager.Get<string>(new[] {"InvOtransferManualProcessingDescr", receiptId}));
                            atomicCacheManager.MakesureNoUsing(QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        }

                        // Commits are prohibited while the batch delegate works, so nothing it
                        // saves is written until Commit below. Commit passes the concurrency
                        // message built once at the start.
                        UnitOfWorkWrap.ProhibitCommit();
                        batchQty = batchProcessFunc.Invoke(processData);
                        this.Commit(operationDescri);
                        // A slice's quantity is added only after its commit succeeds. Slices that
                        // threw add nothing, so TotalQty counts only saved work.
                        totalQty += batchQty;
                        // Elapsed time since the start is checked against the lock's
                        // ExpireSecondTime, with 10 passed to the helper. Once it reports expiry,
                        // this group's loop stops, and hasTimeout below also skips the remaining
                        // groups.
                        if (DateTimeExtensions.IsExpiredSecond(startDateTime, DateTime.Now, expireSecondTime, 10))
                        {
                            hasTimeout = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reset discards the failed slice's pending changes so they don't reach
                        // the next slice's commit.
                        UnitOfWorkWrap.Reset();
                        global.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = receiptId,
                            ERROR_MSG = ex.Message
                        });
                    }

                if (hasTimeout)
                    break;
            }

            return new {ProcessResult = global, TotalQty = totalQty};
        }

        /// <summary>
        /// Whole-order mode. It differs from BatchProcess in two ways. The atomic-cache check, the
        /// batch and its commit all run inside the using block, with commits prohibited first. On
        /// the first error a group's loop breaks after recording "N", and processing goes on with
        /// the next SKU group.
        /// </summary>
        protected dynamic BatchProcessWholeOrder<T, T2>(string receiptId, List<T2> processLineIds,
            Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc,
            Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc,
            CacheManagerEx cacheManager, int expireSecondTime)
        {
            var global = new List<SyncResult>();
            var owner = Unity.Resolve<CacheOwnerInfo>();
            decimal totalQty = 0;
            var operationDescri = GetConcurrencyMsg(receiptId, cacheManager);
            var startDateTime = DateTime.Now;
            const int max = 100;
            var groups = processGroupFunc.Invoke(processLineIds);
            foreach (var g in groups)
            {
                var hasTimeout = false;
                var ls = g.ToList();
                batchProcessFillAction.Invoke(ls);
                var searcher = new BatchProcess<T>(ls, max);
                while (!searcher.IsProcessEnd)
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();
                        using (var atomicCacheManager = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<InvOperationDesc>(
                            "InvOtransferProcessingDescr",
                            receiptId))
                        {
                            atomicCacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                            atomicCacheManager.SetOperatorDescr(
                                cacheManager.Get<string>(new[] {"InvOtransferManualProcessingDescr", receiptId}));
                            atomicCacheManager.MakesureNoUsing(QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                            decimal batchQty = 0;
                            // The quantity returned by the batch delegate becomes part of the
                            // total only once Commit below has succeeded.
                            batchQty += batchProcessFunc.Invoke(searcher.GetProcessData());
                            this.Commit(operationDescri);
                            totalQty += batchQty;
                        }

                        if (DateTimeExtensions.IsExpiredSecond(startDateTime, DateTime.Now, expireSecondTime, 10))
                        {
                            hasTimeout = true;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        UnitOfWorkWrap.Reset();
                        global.Add(new SyncResult
                        {
                            IS_OK = "N",
                            DATA_ID = receiptId,
                            ERROR_MSG = ex.Message
                        });
                        // Stops this SKU group only; the outer loop still goes on to other groups,
                        // because hasTimeout stays false.
                        break;
                    }

                if (hasTimeout)
                    break;
            }

            return new {ProcessResult = global, TotalQty = totalQty};
        }

        public List<T2> GetProcessLineIds<T, T2, T3>(Expression<Func<T, bool>> orderFilter,
            Expression<Func<T, T2>> selectFilter, List<T3> lineIds = null, QueryModel query = null)
            where T : class, new()
        {
            var queryable = Unity.Resolve<CrudRepositoryBase>().GetQueryableByQuery(orderFilter, false);
            if (lineIds != null && lineIds.Any())
            {
                var expresion = new DefaultLambdaExpression<T>();
                if (lineIds != null && lineIds.Count > 0) expresion.Contains("LINE_ID", lineIds.ToArray());
                if (expresion.HasExpression())
                {
                    var expres = expresion.GetExpression();
                    queryable = queryable.Where(expres);
                }
            }

            if (query != null) queryable = queryable.Where(query);

            return queryable.Select(selectFilter).Distinct().ToList();
        }

        /// <summary>
        /// Allocates every still-open detail line of the order, or only the given lineIds.
        /// Whole-order mode is used only when lineIds is null.
        /// </summary>
        public List<SyncResult> AutoAllocateAsPossible(string otransferId, List<decimal> lineIds = null)
        {
            Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<AllocateProcessor>();
            var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
            // The related-data cache is registered with the same line filter as the id query, so
            // GetDetails and GetOrder see only the targeted lines.
            relatedData.Register(otransferId, d => lineIds == null || lineIds.Contains(d.LINE_ID));
            var moveOrder = relatedData.GetOrder();
            return OtransferProcessAsPossible<inv_otransfer_detail, decimal>(otransferId, "批量转移分配", () =>
                {
                    // A line qualifies while its quantity is more than allocated plus confirmed.
                    // For example, 10 > 4 + 3 leaves 3 to allocate. A line with 10, 6 and 4 is
                    // skipped.
                    return GetProcessLineIds<inv_otransfer_detail, decimal, decimal>(n =>
                        n.OTRANSFER_ID == otransferId && n.OTRANSFER_QTY > n.OTRANSFER_ALLOCATED_QTY +
                        n.OTRANSFER_CONFIRM_QTY, q => q.LINE_ID, lineIds);
                },
                lineIds =>
                {
                    // Grouping by SKU_ID makes each batch hold a single SKU. This is why the batch
                    // delegate can lock on the first row's SKU_OWNER_ID and SKU_ID for the whole
                    // slice.
                    return from n in relatedData.GetDetails(lineIds)
                        group n by n.SKU_ID;
                }, details =>
                {
                    if (!details.Any())
                        return;
                    // Caches SKU info once per group, for the order's SKU owner or, when that is
                    // null, its owner.
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(),
                        moveOrder.SKU_OWNER_ID ?? moveOrder.OWNER_ID, details.Select(n => n.SKU_ID).Distinct()
                            .ToArray());
                }, data =>
                {
                    var first = data.First();
                    // Per-SKU lock (RetryOneTimes) so allocations of the same owner and SKU don't
                    // overlap. It is released when the using block ends, before the commit in
                    // BatchProcess.
                    using (var skuLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransfer", first.SKU_OWNER_ID
                        , lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: first.SKU_ID))
                    {
                        skuLockManager.SetExpireTime(3000);
                        skuLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                        skuLockManager.Lock();
                        // The processor is reconfigured before each batch: auto-commit stays off
                        // so the batch driver's Commit decides what is saved.
                        processor.SetIsAutoCommit(false);
                        processor.SetIgnoreUpdateOrder(false);
                        processor.SetRelatedData(relatedData);
                        processor.SetProcessData(data);
                        processor.Exceute(relatedData.OrderId);
                        // The batch quantity is the sum of OTRANSFER_QTY over processor.Data after
                        // Exceute. This feeds TotalQty and so the header update.
                        return processor.Data.Sum(s => s.OTRANSFER_QTY) ?? 0;
                    }
                }, processor, lineIds == null);
        }

        /// <summary>
        /// Cancels allocations, meaning pick rows still in New status. It targets rows by lineIds
        /// or, when lineIds is null, by guids; when both are given only lineIds is used.
        /// Whole-order mode applies only when both are null.
        /// </summary>
        public List<SyncResult> AutoCancelAllocateAsPossible(string otransferId, List<decimal> lineIds = null,
            List<string> guids = null)
        {
            Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<AllocateProcessor>();
            var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
            relatedData.Register(otransferId, d => lineIds == null || lineIds.Contains(d.LINE_ID));
            var moveOrder = relatedData.GetOrder();
            return OtransferProcessAsPossible<inv_otransfer_opick_detail, string>(otransferId, "取消转移分配", () =>
                {
                    var query = new QueryModel();
                    if (lineIds != null)
                    {
                        query.Items.Add(new ConditionItem
                            {Field = "LINE_ID", Method = QueryMethod.Contains, Value = lineIds.ToArray()});
                    }
                    else if (guids != null)
                    {
                        query.Items.Add(new ConditionItem
                            {Field = "GUID", Method = QueryMethod.Contains, Value = guids.ToArray()});
                    }

                    // Projects GUIDs of New pick rows; the line or GUID filter comes in through
                    // the QueryModel, not through lineIds.
                    return GetProcessLineIds<inv_otransfer_opick_detail, string, string>(
                        n => n.OTRANSFER_ID == otransferId && n.OTRANSFER_STATUS_SC == InvOtransferStatus.New,
                        q => q.GUID, null, query);
                },
                guids =>
                {
                    // Here guids is the lambda's list of queried GUIDs, which shadows the method
                    // argument.
                    return from n in relatedData.GetPicks(q => guids.Contains(q.GUID))
                        group n by n.SKU_ID;
                }, details =>
                {
                    if (!details.Any())
                        return;
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(),
                        moveOrder.SKU_OWNER_ID ?? moveOrder.OWNER_ID, details.Select(n => n.SKU_ID).Distinct()
                            .ToArray());
                }, data =>
                {
                    var first = data.First();
                    using (var skuLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransfer", first.SKU_OWNER_ID
                        , lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: first.SKU_ID))
                    {
                        skuLockManager.SetExpireTime(3000);
                        skuLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                        skuLockManager.Lock();
                        processor.SetIsAutoCommit(false);
                        processor.SetIgnoreUpdateOrder(false);
                        processor.SetRelatedData(relatedData);
                        // Cancel takes its rows through SetCancelProcessData, unlike the other
                        // three flows, which use SetProcessData.
                        processor.SetCancelProcessData(data);
                        processor.Cancel(relatedData.OrderId);
                        return processor.Data.Sum(s => s.OTRANSFER_QTY) ?? 0;
                    }
                }, processor, lineIds == null && guids == null);
        }

        /// <summary>
        /// Confirms pick rows in New status with ConfirmProcessor, targeted by lineIds or else
        /// guids. Whole-order mode depends only on lineIds being null, so a call with guids alone
        /// still runs BatchProcessWholeOrder.
        /// </summary>
        public List<SyncResult> AutoConfirmAsPossible(string otransferId, List<decimal> lineIds = null,
            List<string> guids = null)
        {
            Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<ConfirmProcessor>();
            var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
            relatedData.Register(otransferId, d => lineIds == null || lineIds.Contains(d.LINE_ID));
            var moveOrder = relatedData.GetOrder();
            return OtransferProcessAsPossible<inv_otransfer_opick_detail, string>(otransferId, "批量转移确认", () =>
                {
                    var query = new QueryModel();
                    if (lineIds != null)
                    {
                        query.Items.Add(new ConditionItem
                            {Field = "LINE_ID", Method = QueryMethod.Contains, Value = lineIds.ToArray()});
                    }
                    else if (guids != null)
                    {
                        query.Items.Add(new ConditionItem
                            {Field = "GUID", Method = QueryMethod.Contains, Value = guids.ToArray()});
                    }

                    // Same New-status query as the allocation cancel. This flow differs in its
                    // processor and in calling Exceute rather than Cancel.
                    return GetProcessLineIds<inv_otransfer_opick_detail, string, string>(
                        n => n.OTRANSFER_ID == otransferId && n.OTRANSFER_STATUS_SC == InvOtransferStatus.New,
                        q => q.GUID, null, query);
                },
                guids =>
                {
                    return from n in relatedData.GetPicks(q => guids.Contains(q.GUID))
                        group n by n.SKU_ID;
                }, details =>
                {
                    if (!details.Any())
                        return;
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(),
                        moveOrder.SKU_OWNER_ID ?? moveOrder.OWNER_ID, details.Select(n => n.SKU_ID).Distinct()
                            .ToArray());
                }, data =>
                {
                    var first = data.First();
                    using (var skuLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransfer", first.SKU_OWNER_ID
                        , lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: first.SKU_ID))
                    {
                        skuLockManager.SetExpireTime(3000);
                        skuLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                        skuLockManager.Lock();
                        processor.SetIsAutoCommit(false);
                        processor.SetIgnoreUpdateOrder(false);
                        processor.SetRelatedData(relatedData);
                        processor.SetProcessData(data);
                        processor.Exceute(relatedData.OrderId);
                        return processor.Data.Sum(s => s.OTRANSFER_QTY) ?? 0;
                    }
                }, processor, lineIds == null);
        }

        /// <summary>
        /// Reverses confirmations: it picks rows in Confirmed status and runs
        /// ConfirmProcessor.Cancel per SKU batch. Whole-order mode depends only on lineIds being
        /// null.
        /// </summary>
        public List<SyncResult> AutoCancelConfirmAsPossible(string otransferId, List<decimal> lineIds = null,
            List<string> guids = null)
        {
            Unity.Resolve<CrudRepositoryBase>();
            var processor = Unity.Resolve<ConfirmProcessor>();
            var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
            relatedData.Register(otransferId, d => lineIds == null || lineIds.Contains(d.LINE_ID));
            var moveOrder = relatedData.GetOrder();
            return OtransferProcessAsPossible<inv_otransfer_opick_detail, string>(otransferId, "取消转移确认", () =>
                {
                    var query = new QueryModel();
                    if (lineIds != null)
                    {
                        query.Items.Add(new ConditionItem
                            {Field = "LINE_ID", Method = QueryMethod.Contains, Value = lineIds.ToArray()});
                    }
                    else if (guids != null)
                    {
                        query.Items.Add(new ConditionItem
                            {Field = "GUID", Method = QueryMethod.Contains, Value = guids.ToArray()});
                    }

                    // Only Confirmed rows qualify, so rows already cancelled or never confirmed
                    // are left out of the id list.
                    return GetProcessLineIds<inv_otransfer_opick_detail, string, string>(
                        n => n.OTRANSFER_ID == otransferId && n.OTRANSFER_STATUS_SC == InvOtransferStatus.Confirmed,
                        q => q.GUID, null, query);
                },
                guids =>
                {
                    return from n in relatedData.GetPicks(q => guids.Contains(q.GUID))
                        group n by n.SKU_ID;
                }, details =>
                {
                    if (!details.Any())
                        return;
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(),
                        moveOrder.SKU_OWNER_ID ?? moveOrder.OWNER_ID, details.Select(n => n.SKU_ID).Distinct()
                            .ToArray());
                }, data =>
                {
                    var first = data.First();
                    using (var skuLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOtransfer", first.SKU_OWNER_ID
                        , lockCondition: QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId: first.SKU_ID))
                    {
                        skuLockManager.SetExpireTime(3000);
                        skuLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                        skuLockManager.Lock();
                        processor.SetIsAutoCommit(false);
                        processor.SetIgnoreUpdateOrder(false);
                        processor.SetRelatedData(relatedData);
                        processor.SetProcessData(data);
                        processor.Cancel(relatedData.OrderId);
                        return processor.Data.Sum(s => s.OTRANSFER_QTY) ?? 0;
                    }
                }, processor, lineIds == null);
        }

        /// <summary>
        /// Confirms the whole order, or the given lines, in one step through InvOtransferServiceNew
        /// instead of in batches. The whole call runs under a NoWait order lock and ends with a
        /// single commit.
        /// </summary>
        public void OneClickConfirm(string otransferId, List<decimal> lineIds = null)
        {
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing", otransferId,
                lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                string operationDescri = "一键确认";
                quantumLockManager.SetExpireTime(1800000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();


                Unity.Resolve<CrudRepositoryBase>();
                var invTransferService = Unity.Resolve<InvOtransferServiceNew>();
                var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
                relatedData.Register(otransferId, d => lineIds == null || lineIds.Contains(d.LINE_ID));

                // The description is stored under the "InvOtransfer" key for the lock's lifetime.
                // This is not the key GetConcurrencyMsg reads.
                Unity.Resolve<CacheManagerEx>().Set(new[] {"InvOtransfer", otransferId},
                    operationDescri, quantumLockManager.ExpireSecondTime);
                // Throws before the service is touched when the registered filter leaves no detail
                // lines.
                if (!relatedData.GetDetails().Any())
                    throw new BusinessException("没有需要处理的数据");
                invTransferService.SetRelatedData(relatedData);
                invTransferService.SetOptions(options);
                invTransferService.OneClickConfirm(otransferId, false);
                // Commits stay prohibited until the service has finished, so the whole
                // confirmation is saved in one Commit.
                UnitOfWorkWrap.ProhibitCommit();
                this.Commit(operationDescri);
            }
        }

        /// <summary>
        /// Holds a NoWait repair lock on the order while commits are prohibited,
        /// InvOtransferServiceNew is resolved, the commit state is reset and the unit of work is
        /// committed.
        /// </summary>
        public void Repair(string otransferId)
        {
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("InvOTransferRepair",
                otransferId, lockCondition: QuantumLockManagerProxy.LockCondition.NoWait))
            {
                quantumLockManager.SetExpireTime(300000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                Unity.Resolve<InvOtransferServiceNew>();
                UnitOfWorkWrap.ResetCommit();
                UnitOfWorkWrap.Commit();
            }
        }

        public void SetOptions(InvOTransferOptions options)
        {
            this.options = options;
        }

        /// <summary>
        /// Creates an order with its details and returns the new OTRANSFER_ID. The unique key built
        /// from the parameters serves as the atomic-cache key, so a create for the same key that is
        /// already in use is stopped by MakesureNoUsing.
        /// </summary>
        public string Create(InvOtransferEditDTO data)
        {
            UnitOfWorkWrap.ProhibitCommit();
            var invTransferService = Unity.Resolve<InvOtransferServiceNew>();
            invTransferService.SetParam(data);
            // BuildDuplicateFields runs before GetUniqueKey, so the key comes from the filled-in
            // fields.
            invTransferService.BuildDuplicateFields();
            var uniqueKey = invTransferService.GetUniqueKey();
            using (var atomicCacheManager = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<InvOperationDesc>(
                "InvOtransferProcessingDescr",
                uniqueKey))
            {
                atomicCacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                var cacheManager = Unity.Resolve<CacheManagerEx>();
                atomicCacheManager.SetOperatorDescr(
                    cacheManager.Get<string>(new[] {"InvOtransferManualProcessingDescr", uniqueKey}));
                atomicCacheManager.MakesureNoUsing(QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                invTransferService.SetOptions(options);
                invTransferService.Create();
                // Details are created only when detailList has entries; an order with no details
                // is still created.
                if (!data.detailList.IsEmpty())
                    invTransferService.CreateDetails(data.detailList);
                // The callback given to Commit queues an async task that sends the event log and
                // saves the UDF data of the new order. That work runs on its own task context.
                this.Commit(() =>
                {
                    TaskContextExtensions.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                    {
                        taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                        taskUnity.Resolve<UdfMethod>()
                            .SaveUdfData<InvOtransferEditDTO, inv_otransfer>(data, invTransferService.Order,
                                UnitOfWork.DataContext);
                    });
                });

                return invTransferService.Order.OTRANSFER_ID;
            }
        }

        /// <summary>
        /// Creates an order and confirms it in the same call. The same unique-key check as Create
        /// runs first, and Reset clears the service before Create.
        /// </summary>
        public void OneKeyConfirm(InvOtransferEditDTO invOtransferDto)
        {
            UnitOfWorkWrap.ProhibitCommit();
            Unity.Resolve<CrudRepositoryBase>();
            var invTransferService = Unity.Resolve<InvOtransferServiceNew>();
            var relatedData = Unity.Resolve<CacheInvOtransferRelatedData>();
            invTransferService.SetParam(invOtransferDto);
            invTransferService.BuildDuplicateFields();
            var uniqueKey = invTransferService.GetUniqueKey();
            using (var atomicCacheManager = QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<InvOperationDesc>(
                "InvOtransferProcessingDescr",
                uniqueKey))
            {
                atomicCacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                var cacheManager = Unity.Resolve<CacheManagerEx>();
                atomicCacheManager.SetOperatorDescr(
                    cacheManager.Get<string>(new[] {"InvOtransferManualProcessingDescr", uniqueKey}));
                atomicCacheManager.MakesureNoUsing(QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                invTransferService.SetOptions(options);
                invTransferService.SetRelatedData(relatedData);
                invTransferService.Reset();
                var orderId = invTransferService.Create();
                if (!invOtransferDto.detailList.IsEmpty())
                {
                    invTransferService.CreateDetails(invOtransferDto.detailList);
                }

                // The new order, its statuses and details are attached to the related data
                // straight from the service. This lets the confirm below use them in memory;
                // Register gets no line filter, so all details count.
                relatedData.Register(orderId);
                relatedData.AttachOrder(invTransferService.Order);
                relatedData.AttachProcesss(invTransferService.InvOtransferStatuss);
                relatedData.AttachDetails(invTransferService.Details);
                if (!relatedData.GetDetails().Any())
                    throw new BusinessException("没有需要处理的数据");
                // The new order is saved in a transaction of this call before it is confirmed: the lots the
                // confirmation makes are saved at once, with what the context holds. A failed confirm rolls it back.
                using var transaction = UnitOfWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
                this.Commit();
                // Commits are prohibited again after the first commit, so the confirm's changes
                // wait for the second Commit, which comes before transaction.Commit.
                UnitOfWorkWrap.ProhibitCommit();
                invTransferService.SetRelatedData(relatedData);
                invTransferService.SetOptions(options);
                invTransferService.OneClickConfirm(orderId, false);
                this.Commit();
                transaction.Commit();
            }
        }
    }
}
