/*
 * Runs shipping-order operations (cancel review, post-shipping flag, stockup confirmation) over
 * one shared unit of work, resolving processors from the work context, turning off their
 * auto-commit and committing through AppServiceCommon.Commit with this service. The lock wrappers
 * hold distributed locks named "ShippingOrderProcessing" per order id and warehouse, call
 * FillOrderDataFunc when it is set, and cache a processing description for as long as the lock
 * lasts. They then check the manual-processing guard before the callback runs. Hook processors,
 * commit callbacks and wave or refresh flags are kept in fields set through the setter methods.
 */
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CacheServices;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.JsonEx;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class ShippingOrderAppService : IAppService
    {
        private IWmsWorkContext unity;
        private UnitOfWork<scmwmsContext> unitOfWork;
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;

        /// <summary>
        /// Lock manager of the latest single- or multi-order OrderProcessLockWrap call. It stays
        /// referenced after that using block disposes it, until ResetOrderProcessLockWrap clears
        /// it, and IsLockExpired reads it.
        /// </summary>
        private QuantumLockManagerProxy currentLockManager;
        /// <summary>
        /// Created on first use by WaveIds; AddWaveId keeps it free of empty and duplicate entries.
        /// </summary>
        private List<string> waveIds;
        protected ICommandProcessor preProcess;
        protected ICommandProcessor additionalProcess;
        private IDataProcessor<shipping_pick_detail> shippingAdditionalProcess;
        private ICommandProcessor completedProcess;
        /// <summary>
        /// Callback lists given whole by SetAdditionalProcess(List) and SetAdditionalAfterProcess;
        /// each setter replaces the list rather than appending to it.
        /// </summary>
        private List<Action<List<shipping_stockup_detail>>> _additionalCommitBeforeProcess;
        private List<Action<List<shipping_stockup_detail>>> _additionalCommitAfterProcess;
        private List<Action<CacheShippingOrderRelatedData>> _additionalSaveOrderCommitBeforeProcess;


        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        public void SetAdditionalProcess(ICommandProcessor additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetCompleteProcess(ICommandProcessor completedProcess)
        {
            this.completedProcess = completedProcess;
        }

        /// <summary>
        /// Both flags default to true until SetIsUpdateWave or SetIsRefreshOrder changes them.
        /// </summary>
        private bool _isUpdateWave = true;

        private bool _isRefreshOrder = true;

        public ShippingOrderAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap)
        {
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        public UnitOfWork<scmwmsContext> UnitOfWork { get { return unitOfWork; } }
        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap { get { return unitOfWorkWrap; } }
        public IWmsWorkContext Unity
        {
            get
            {
                return unity;
            }
        }

        /// <summary>
        /// Lazy getter, so callers never see a null list even if nothing was added.
        /// </summary>
        protected List<string> WaveIds
        {
            get
            {
                if (waveIds == null)
                {
                    waveIds = new List<string>();
                }

                return waveIds;
            }
        }

        public void SetIsUpdateWave(bool isUpdateWave)
        {
            _isUpdateWave = isUpdateWave;
        }

        /// <summary>
        /// Skips null, empty and already present ids, for example adding "W1" twice leaves one
        /// entry. Contains is a linear scan.
        /// </summary>
        protected void AddWaveId(string waveId)
        {
            if (string.IsNullOrEmpty(waveId))
            {
                return;
            }

            if (WaveIds.Contains(waveId))
            {
                return;
            }

            WaveIds.Add(waveId);
        }

        public void SetIsRefreshOrder(bool isRefreshOrder)
        {
            _isRefreshOrder = isRefreshOrder;
        }

        /// <summary>
        /// False when no wrap has set a lock manager or after ResetOrderProcessLockWrap; otherwise
        /// reports the last manager's expiry even after it was disposed.
        /// </summary>
        protected bool IsLockExpired
        {
            get
            {
                return currentLockManager != null && currentLockManager.IsExpired;
            }
        }
        protected void ResetOrderProcessLockWrap()
        {
            currentLockManager = null;
        }
        /// <summary>
        /// Locks every id on one manager with a 1,800,000 ms (30 minute) expiry, passes the manager
        /// to doProcess and returns its result. Returns default(T) when doProcess is null. Expiry
        /// is recorded before locking here. The lock is released when the using block ends, even if
        /// doProcess throws. It does not set currentLockManager or touch the description cache.
        /// </summary>
        protected T OrderProcessLockWrap<T>(List<string> shippingOrderIds,
           Func<QuantumLockManagerProxy, T> doProcess) where T : new()
        {
            if (doProcess == null)
            {
                return default(T);
            }
            using (QuantumLockManagerProxy lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing"))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                // 1,800,000 ms is 30 minutes, three times the 600,000 ms used by the other two
                // wraps.
                lockManager.SetExpireTime(1800000);
                lockManager.RecordExpired();
                foreach (string shippingOrderId in shippingOrderIds)
                {
                    lockManager.Init(shippingOrderId);
                    lockManager.Lock();
                }
                return doProcess(lockManager);
            }
        }

        /// <summary>
        /// Single-order wrap with a 600,000 ms (10 minute) lock. The order is lock, fill order
        /// data, record expiry, cache the description, then the manual-processing guard, then
        /// doProcess. The data is therefore loaded only while the lock is held.
        /// </summary>
        protected void OrderProcessLockWrap(string shippingOrderId, string processDescr, Action doProcess)
        {
            if (doProcess == null)
            {
                return;
            }

            using (QuantumLockManagerProxy lockManager =
                 QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId))
            {
                var cacheManager = unity.Resolve<CacheManagerEx>();
                currentLockManager = lockManager;
                lockManager.SetExpireTime(600000);
                lockManager.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                lockManager.Lock();
                if (FillOrderDataFunc != null)
                {
                    FillOrderDataFunc(shippingOrderId);
                }
                lockManager.RecordExpired();
            
                // The description lives for ExpireSecondTime so it disappears together with the
                // lock rather than outliving it.
                cacheManager.Set(new[] { "ShippingOrderProcessingDescr", shippingOrderId }, processDescr, lockManager.ExpireSecondTime);

                // A second, atomic cache guard under "ShippingOrderManualProcessing" is opened per
                // order. Its operator description is read from the
                // "ShippingOrderManualProcessingDescr" cache entry, and MakesureNoUsing is called
                // before doProcess.
                using (QuantumAtomicCacheManagerProxy lockManager2 =
                    QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                {
                    lockManager2.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                    lockManager2.SetOperatorDescr(cacheManager.Get<string>("ShippingOrderManualProcessingDescr", shippingOrderId));
                    lockManager2.MakesureNoUsing();
                    doProcess();
                }
            }
        }

        /// <summary>
        /// Multi-order wrap: every id is locked before any work starts, so the whole set is held
        /// together. preDataProcess then runs once, and each order gets fill, description and guard
        /// before doProcess(id). An exception in one order stops the remaining ones, and disposal
        /// releases all locks.
        /// </summary>
        protected void OrderProcessLockWrap(List<string> shippingOrderIds, string processDescr, Action<string> doProcess,
            Action preDataProcess = null)
        {
            if (doProcess == null)
            {
                return;
            }

            using (QuantumLockManagerProxy lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing"))
            {
                var cacheManager = unity.Resolve<CacheManagerEx>();
                currentLockManager = lockManager;
                lockManager.SetExpireTime(600000);//一个订单任务，解锁时间设置为10分钟
                lockManager.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                foreach (string shippingOrderId in shippingOrderIds)
                {
                    lockManager.Init(shippingOrderId);
                    lockManager.Lock();
                }
                // Expiry is recorded only after all locks succeed, unlike the generic overload.
                lockManager.RecordExpired();
                if (preDataProcess != null)
                {
                    preDataProcess();
                }
                foreach (string shippingOrderId in shippingOrderIds)
                {
                    if (FillOrderDataFunc != null)
                    {
                        FillOrderDataFunc(shippingOrderId);
                    }
                    cacheManager.Set(new[] { "ShippingOrderProcessingDescr", shippingOrderId }, processDescr, lockManager.ExpireSecondTime);

                    using (QuantumAtomicCacheManagerProxy lockManager2 =
                        QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                    {
                        lockManager2.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                        lockManager2.SetOperatorDescr(cacheManager.Get<string>("ShippingOrderManualProcessingDescr", shippingOrderId));
                        lockManager2.MakesureNoUsing();
                        doProcess(shippingOrderId);
                    }
                }
            }
        }


        /// <summary>
        /// The processor does not commit by itself; the single AppServiceCommon.Commit below
        /// persists the cancellation.
        /// </summary>
        public void CancelReview(string shippingOrderId, SerialOptions serialOptions)
        {
            var processor = unity.Resolve<ReviewProcessor>();
            processor.DisabledAutoCommit();
            processor.SetSerialInfos(null, serialOptions);
            processor.Cancel(shippingOrderId);


            AppServiceCommon.Commit(this);
        }

        /// <summary>
        /// Each order is processed and committed on its own, so one failure does not roll back the
        /// others. Only failures go into the result list: for orders A, B and C with B throwing,
        /// the list holds one "N" entry for B. Wave statuses are then refreshed for the distinct
        /// non-empty WAVE_IDs of all the given ids, including failed ones.
        /// </summary>
        public List<SyncResult> ShippingAfterFlag(List<string> shippingOrderIds, ShippingOrderOptions options = null)
        {
            List<SyncResult> results = new List<SyncResult>();
            var processor = unity.Resolve<ShippingProcessor>();
            processor.DisabledAutoCommit();
            // With no options supplied, IsUpdateOrderNotBySql and IsNotReloadDetail are both
            // turned on.
            if (options == null)
            {
                options = new ShippingOrderOptions()
                {
                    IsUpdateOrderNotBySql = true,
                    IsNotReloadDetail = true
                };
            }
            // User and session id are read once here and handed to the background log task instead
            // of being read inside it.
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            processor.SetOptions(options);
            foreach (string shippingOrderId in shippingOrderIds)
            {
                try
                {
                    // Commits are blocked while the processor runs, then re-allowed so that one
                    // Commit persists the order's changes together.
                    unitOfWorkWrap.ProhibitCommit();
                    processor.ExceuteAfterFlag(shippingOrderId);
                    unitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    var shippingOrderEdit = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(processor.Order);
                    // The event log is written on a separate scoped task after the commit, using
                    // an edit DTO mapped from processor.Order.
                    ScopedTask.Run(taskUnity =>
                    {
                        SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", C.R("WMS发货完成"), shippingOrderEdit.JsonSerializer(), user, userssid);
                    });
                }
                catch (Exception ex)
                {
                    // Pending changes of the failed order are discarded so they do not leak into
                    // the next order's commit.
                    unitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = ex.Message });
                }
            }
            try
            {
                var crudRepository = unity.Resolve<CrudRepositoryBase>();
                var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
                var whConfig = unity.Resolve<WHConfigQueryDTO>();
                // Orders are reloaded by id after the loop, so wave ids come from stored rows and
                // duplicates across orders are updated once.
                var waveIds = crudRepository.GetByIDs<shipping_order>(n => n.SHIPPING_ORDER_ID, shippingOrderIds).
                        Where(n => !string.IsNullOrEmpty(n.WAVE_ID)).
                        Select(n=>n.WAVE_ID).
                        Distinct().
                        ToList();
                foreach (string waveId in waveIds)
                {
                    outboundCommonMethod.UpdateWaveStatus("", waveId, whConfig, unity, true);
                }
            }
            catch (Exception)
            {
                throw;
            }
            return results;
        }

        /// <summary>
        /// Locks "Pick" per order line with one retry, then shares one
        /// CacheShippingOrderRelatedData between the stockup, allocation and pick processors so
        /// they work on the same cached order data. Pick details are generated from the chosen
        /// stockup lines before the commit. Allocation then pick run inside one commit, and pick
        /// consumes allocation's PickDetails, so their order cannot be swapped.
        /// </summary>
        public void StockupConfirm(string shippingOrderId, List<decimal> lineIds)
        {
            var stockupProcessor = unity.Resolve<StockupProcessor>();
            var allocationProc = unity.Resolve<AllocationProcessor>();
            var pickProc = unity.Resolve<PickProcessor>();

            using (QuantumLockManagerProxy lockManager =
                  QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                foreach (var lineId in lineIds)
                {
                    // Each line is locked separately, so two confirmations on different lines of
                    // the same order can proceed while overlapping lines conflict.
                    lockManager.Init(shippingOrderId, lineId, QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    lockManager.Lock();
                }
                var relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                relatedData.Register(shippingOrderId);
                stockupProcessor.SetRelatedData(relatedData);
                allocationProc.SetRelatedData(relatedData);
                // Both processors get SkipStep Pick and IsUsedNewUpdateOrder; pick also ignores
                // status and does not reload details, since the data is already in relatedData.
                allocationProc.SkipStep = (int)OrderOptionStep.Pick;
                allocationProc.IsUsedNewUpdateOrder = true;
                pickProc.SetRelatedData(relatedData);
                pickProc.SetOptions(new ShippingOrderOptions()
                {
                    IsNotReloadDetail = true,
                });
                pickProc.SkipStep = (int)OrderOptionStep.Pick;
                pickProc.SetIsProcessIgnoreStatus(true);
                pickProc.IsUsedNewUpdateOrder = true;
                var pickDetails = stockupProcessor.GeneratePickDetail(shippingOrderId, lineIds.ToList());

                AppServiceCommon.Commit(() =>
                {
                    allocationProc.SetProcessData(pickDetails);
                    allocationProc.Exceute(shippingOrderId);
                    pickProc.SetStockups(stockupProcessor.ToShippingWaveStockup(stockupProcessor.GetStockups()));
                    pickProc.SetProcessData(allocationProc.PickDetails);
                    pickProc.Exceute(shippingOrderId);
                }, this);
            }
        }




        /// <summary>
        /// Overload taking commit-before callbacks, separate from the ICommandProcessor
        /// SetAdditionalProcess above.
        /// </summary>
        public void SetAdditionalProcess(List<Action<List<shipping_stockup_detail>>> additionalProcess)
        {
            _additionalCommitBeforeProcess = additionalProcess;
        }

        /// <summary>
        /// Stores the commit-after callback list, replacing any earlier one.
        /// </summary>
        public void SetAdditionalAfterProcess(List<Action<List<shipping_stockup_detail>>> additionalProcess)
        {
            _additionalCommitAfterProcess = additionalProcess;


        }


    }
}
