/*
 * Runs the outbound shipping-order operations: batch and threaded stockup, combined
 * allocate/pick/ship, whole-order cancel back to new, automatic shipping, post-ship flagging,
 * review cancel and stockup confirmation. It resolves processors from the work context, gives them
 * preloaded related data, and turns off their own commits. Changes are then saved through the
 * shared unit-of-work wrapper, once per order, batch or group. Most flows first take
 * warehouse-scoped distributed locks keyed by order id, and sometimes by line or SKU. They also
 * cache a process description, so a caller blocked by a concurrent operation gets a readable
 * message. Hooks stored in fields beforehand are invoked at fixed points in these flows, and wave
 * summaries are refreshed afterwards unless turned off.
 */
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor;
using FunctionStatusProxyService;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Cache;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Authority;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CommonService;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingOrderEditData;
using SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder;
using SCM.WMS7.Service.Common.SyncService;
using SCM.WMS7.Service.Common.SyncService.MessageFilter.ShippingOrder;
using SCM.WMS7.Service.Common.SyncService.Sender;
using SCM.WMS7.Service.Common.SyncService.Util;
using SCM.WMS7.Service.Common.Validation;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.EntityLogic;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Storeroom;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Tools.Validation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.ServiceModel;
using Quantum.FrameWorkCore.UserSession;
using SCM.RoleManage.DTO;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ReviewProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReviewProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;
using System.Web;using SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingPickCancelData;namespace SCM.WMS7.Service.Common.ApplicationService {
    /// <summary>
    /// 订单基础服务
    /// </summary>
    public partial class ShippingOrderAppService : IAppService {


        /// <summary>
        /// Work context used to resolve every processor, cache, repository and option object, and
        /// to read the warehouse id that scopes each lock.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Raw unit of work; here Stockup reads owners and stockup rules through its DataContext
        /// with no tracking.
        /// </summary>
        private Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork;
        /// <summary>
        /// Commit wrapper shared by all flows here. They switch it between prohibited, reset and
        /// detached-commit modes, and AppServiceCommon.Commit(this, ...) saves through it.
        /// </summary>
        private UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap;
        //处理订单主线程锁
        private global::FunctionStatusProxyService.QuantumLockManagerProxy currentLockManager;
        /// <summary>
        /// Backing list for WaveIds, created on first read. ExecuteWholeOrderCancelToNew fills it
        /// through AddWaveId and refreshes every entry at the end.
        /// </summary>
        private List<string> waveIds;

        /// <summary>
        /// 操作订单完成后执行的额外处理
        /// 注意ICommit接口无需调用UnitOfWorkWrap保存
        /// </summary>
        protected ICommandProcessor additionalProcess;

        /// <summary>
        /// 操作订单前执行的额外处理
        /// </summary>
        protected ICommandProcessor preProcess;

        /// <summary>
        /// Post-processing hook for the manual allocate/pick/ship methods. It receives the pick
        /// details from the pick stage when that stage ran, otherwise those from allocation.
        /// </summary>
        private IDataProcessor<shipping_pick_detail> shippingAdditionalProcess;

        /// <summary>
        /// 设置操作订单开始前执行的额外处理
        /// </summary>
        /// <param name="preProcess"></param>
        public void SetPreProcess(ICommandProcessor preProcess) {
            this.preProcess = preProcess;
        }

        /// <summary>
        /// 设置额外的处理类
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetAdditionalProcess(ICommandProcessor additionalProcess) {
            // This processor is executed by ExecuteWholeOrderCancelToNew after all cancel
            // processors of an order have run and before that order is committed.
            this.additionalProcess = additionalProcess;
        }

        /// <summary>
        /// 设置操作订单完成后执行的额外处理
        /// </summary>
        /// <param name="completedProcess"></param>
        public void SetCompleteProcess(ICommandProcessor completedProcess) {
            // The completed-process hook runs after every successful group commit in BatchProcess,
            // and once after the single commit in BatchProcessWholeOrder.
            this.completedProcess = completedProcess;
        }

        /// <summary>
        /// 操作订单完成后执行的额外处理
        /// 注意ICommit接口无需调用UnitOfWorkWrap保存
        /// </summary>
        private ICommandProcessor completedProcess;



        /// <summary>
        /// 是否更新波次
        /// </summary>
        private bool _isUpdateWave = true;

        /// <summary>
        /// 是否刷新订单上汇总字段
        /// </summary>
        private bool _isRefreshOrder = true;

        /// <summary>
        /// 备货操作执行前的额外处理
        /// </summary>
        private List<Action<List<shipping_stockup_detail>>> _additionalCommitBeforeProcess;
        /// <summary>
        /// Callbacks that receive the stockup detail list at the commit step, after the
        /// before-commit callbacks. In RunSkuStockup they run after Commit returns.
        /// </summary>
        private List<Action<List<shipping_stockup_detail>>> _additionalCommitAfterProcess;

        private List<Action<CacheShippingOrderRelatedData>> _additionalSaveOrderCommitBeforeProcess;


        /// <summary>
        /// 初始化
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="unitOfWork"></param>
        public ShippingOrderAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) {
            // The three dependencies are stored as given; every other collaborator is resolved
            // from unity on demand.
            this.unity = unity;
            this.unitOfWork = unitOfWork;
            this.unitOfWorkWrap = unitOfWorkWrap;
        }

        /// <summary>
        /// 有的业务会重写这个工作包，不建议使用，建议使用UnitOfWorkWrap工作包
        /// </summary>
        public Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> UnitOfWork {
            get {
                return unitOfWork;
            }
        }

        public UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap {
            get {
                return this.unitOfWorkWrap;
            }
        }

        /// <summary>
        /// 工作包
        /// </summary>
        public IWmsWorkContext Unity {
            get {
                return unity;
            }
        }

        /// <summary>
        /// 需要刷新的波次ID
        /// </summary>
        protected List<string> WaveIds {
            get {
                // Created on first access, so AddWaveId and UpdateWave(WaveIds) never meet a null
                // list.
                if (waveIds == null) {
                    waveIds = new List<string>();
                }
                return waveIds;
            }
        }

        /// <summary>
        /// When false, UpdateWave(string) returns at once, so every wave refresh routed through it
        /// in this class is skipped. ShippingAfterFlag refreshes waves directly and is not
        /// affected.
        /// </summary>
        public void SetIsUpdateWave(bool isUpdateWave) {
            _isUpdateWave = isUpdateWave;
        }

        protected void AddWaveId(string waveId) {
            // Null or empty ids are ignored and duplicates are skipped, so each wave is refreshed
            // once. For example, orders A and B in wave W1 add W1 only once.
            if (string.IsNullOrEmpty(waveId)) {
                return;
            }
            if (WaveIds.Contains(waveId)) {
                return;
            }
            WaveIds.Add(waveId);
        }

        /// <summary>
        /// The value is passed to processor.ResetToUpdateOrder in UpdateShippingOrder and decides
        /// whether the order's summary fields are recalculated.
        /// </summary>
        public void SetIsRefreshOrder(bool isRefreshOrder) {
            _isRefreshOrder = isRefreshOrder;
        }

        /// <summary>
        /// 当前锁是否超时
        /// </summary>
        protected bool IsLockExpired {
            get {
                // True only while a lock manager is set by one of the Action-based
                // OrderProcessLockWrap overloads and that manager reports expiry. It is false once
                // ResetOrderProcessLockWrap clears the field.
                return currentLockManager != null && currentLockManager.IsExpired;
            }
        }

        protected void ResetOrderProcessLockWrap() {
            // ShippedExecute calls this in finally after each order. Without it, IsLockExpired
            // would keep reading the manager from the previous order, which is already disposed.
            currentLockManager = null;
        }

        /// <summary>
        /// 锁定订单操作
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="shippingOrderIds"></param>
        /// <param name="doProcess"></param>
        /// <returns></returns>
        protected T OrderProcessLockWrap<T>(List<string> shippingOrderIds, Func<FunctionStatusProxyService.QuantumLockManagerProxy, T> doProcess) where T : new() {
            // A null callback returns default(T) without locking; for a reference type such as
            // List<SyncResult> that is null, not a new instance.
            if (doProcess == null) {
                return default(T);
            }
            // One manager holds all the order locks for the call, under the
            // "ShippingOrderProcessing" name and the current warehouse. They stay locked until the
            // using block disposes the manager after doProcess returns.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing")) {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                // The expiry is 30 * 60 * 1000 = 1,800,000, that is 30 minutes in milliseconds,
                // consistent with the 600000 ten-minute value used elsewhere here.
                lockManager.SetExpireTime(30 * 60 * 1000);
                // Called before the locks are taken; the callback reads lockManager.IsExpired to
                // stop work once the lock has run out.
                lockManager.RecordExpired();
                // Each Init/Lock pair locks one order id. If a lock cannot be taken, doProcess
                // never runs.
                foreach (var shippingOrderId in shippingOrderIds) {
                    lockManager.Init(shippingOrderId);
                    lockManager.Lock();
                }
                return doProcess.Invoke(lockManager);
            }
        }

        /// <summary>
        /// Same name as the ICommandProcessor overload, but this one sets the before-commit stockup
        /// callbacks. Stockup runs them after each order, and RunSkuStockup runs them once per
        /// thread with all collected rows.
        /// </summary>
        public void SetAdditionalProcess(List<Action<List<shipping_stockup_detail>>> additionalProcess) {
            this._additionalCommitBeforeProcess = additionalProcess;
        }

        public void SetAdditionalAfterProcess(List<Action<List<shipping_stockup_detail>>> additionalProcess) {
            this._additionalCommitAfterProcess = additionalProcess;
        }



        /// <summary>
        /// 批量备货（支持多主单）
        /// </summary>
        /// <param name="shippingOrderIds"></param>
        public void Stockup(System.Collections.Generic.List<string> shippingOrderIds, StockupOptions options) {
            // An empty list returns before any lock is taken; a null list throws on Count.
            if (shippingOrderIds.Count == 0) {
                return;
            }
            if (options == null) {
                options = new StockupOptions();
            }
            //处理器
            Processor.OrderProcessor.StockupProcessor stockupProcessor = this.unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
            ShippingOrderRelatedData relatedData = unity.Resolve<ShippingOrderRelatedData>();
            // The "Stockup" lock is taken for the warehouse without an order key. It is held
            // through the loop, the commit and the wave refresh; the message task starts only
            // after it is released.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Stockup")) {
                lockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                lockManager.Lock();
                // The pre-process hook runs once per call, inside the lock and before any data is
                // loaded.
                this.preProcess?.Exceute();
                List<shipping_order> orders = new List<shipping_order>();
                List<shipping_process> orderProcesss = new List<shipping_process>();
                List<shipping_process_list> allProcesss = new List<shipping_process_list>();
                List<shipping_order_detail> details = new List<shipping_order_detail>();
                // The Fill predicate keeps rows whose order status is neither closed nor cancelled
                // and whose stockup status is 10 or 20. Orders outside that filter have no order
                // or details here.
                List<int> stockupStatus = new List<int>() { 10, 20 };
                List<int> exceptStatus = new List<int>() { CommonStatus.Closed, CommonStatus.Cancelled };
                relatedData.Fill(shippingOrderIds, orders, orderProcesss, allProcesss, details, null, null, null, null, null, null, null, null, q => !exceptStatus.Contains(q.ORDER_STATUS_SC) && stockupStatus.Contains(q.STOCKUP_STATUS_SC.Value));
                CacheSkuInfo(details);
                //加载所有波次备货过的数据
                Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> skuStockupeds = GetStockupeds(details);
                // Auto-commit is off, so the processor only stages changes for every order.
                // Everything is saved by the single AppServiceCommon.Commit after the loop, and an
                // exception in the loop reaches the caller before that commit.
                stockupProcessor.SetOptions(options);
                stockupProcessor.SetRelatedData(relatedData);
                stockupProcessor.SetIsAutoCommit(false);
                stockupProcessor.SetAutoStockup();
                // Owners and stockup rules are fetched in one query each for the whole batch,
                // read-only. The rule id list holds each owner's rule plus the caller's override,
                // so either can be found later.
                var _ownerIds = orders.Select(c => c.OWNER_ID).Distinct().ToList();
                List<owner> _owners = unitOfWork.DataContext.owners.Where(c => _ownerIds.Contains(c.OWNER_ID)).AsNoTracking().ToList();
                var _stockRuleIds = _owners.Select(c => c.STOCKUP_RULE_ID).Distinct().ToList();
                if (!string.IsNullOrWhiteSpace(options?.StockupRuleId)) {
                    _stockRuleIds.Add(options.StockupRuleId);
                }
                List<stockup_rule> stockRules = unitOfWork.DataContext.stockup_rule.Where(c => _stockRuleIds.Contains(c.STOCKUP_RULE_ID)).AsNoTracking().ToList();
                //处理备货
                var isAllStockuped = options.IsAllStockuped;
                // Ids are processed in the caller's order. Each order's rows are sliced out of the
                // batch lists and registered as the current data before the processor runs.
                foreach (var shippingOrderId in shippingOrderIds) {
                    var nowDetails = details.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList();
                    relatedData.Register(shippingOrderId);
                    relatedData.SetData(
                        order: orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrderId),
                        process: orderProcesss.FirstOrDefault(n => n.ORDER_ID == shippingOrderId),
                        processLists: allProcesss.Where(n => n.ORDER_ID == shippingOrderId).ToList(),
                        orderDetails: nowDetails
                    );
                    // When no order was loaded for this id, the owner and rule steps are skipped
                    // and Exceute still runs with the processor's current settings.
                    if (relatedData.GetOrder() != null) {
                        string ownerId = relatedData.GetOrder().OWNER_ID;
                        //备货次数
                        if (!skuStockupeds.ContainsKey(ownerId)) {
                            // The same per-owner dictionary instance is passed for every order of
                            // that owner in this batch. An owner with no earlier stockups starts
                            // with an empty one.
                            skuStockupeds.Add(ownerId, new Dictionary<string, List<shipping_stockup_detail>>());
                        }
                        stockupProcessor.SetSkuStockupeds(skuStockupeds[ownerId]);
                        // Rule precedence: the owner's rule is used unless the caller set
                        // StockupRuleId. For example, owner rule R1 with option R2 gives R2; no
                        // owner and no option gives an empty id, no rule and a false flag.
                        string stockupRuleId = string.Empty;
                        owner owner = _owners.FirstOrDefault(c => c.OWNER_ID == ownerId);
                        if (owner != null) {
                            stockupRuleId = owner.STOCKUP_RULE_ID;
                        }
                        if (!string.IsNullOrWhiteSpace(options?.StockupRuleId)) {
                            stockupRuleId = options?.StockupRuleId;
                        }
                        stockup_rule setting = stockRules.FirstOrDefault(c => c.STOCKUP_RULE_ID == stockupRuleId);
                        // Set for each order from its own rule, unless the caller already
                        // requested whole-order stocking; the caller's value is restored after
                        // the loop.
                        if (options != null && isAllStockuped == false) {
                            // Worked case: the caller passed false, order 1's rule has
                            // IS_WHOLE_ORDER_STOCK "Y", so the flag becomes true. Order 2's rule
                            // has "N", so it becomes false again. A caller who passed true keeps
                            // true for all orders.
                            options.IsAllStockuped = setting != null && setting.IS_WHOLE_ORDER_STOCK == "Y";
                        }
                        stockupProcessor.SetOptions(options);
                    }


                    // Runs for every id in the input list, including ids whose order was filtered
                    // out by Fill.
                    stockupProcessor.Exceute(shippingOrderId);


                    // Before-commit callbacks run once per order, each time with the processor's
                    // current StockupDetails list.
                    if (this._additionalCommitBeforeProcess != null) {
                        foreach (var item in _additionalCommitBeforeProcess) {
                            item.Invoke(stockupProcessor.StockupDetails);
                        }
                    }
                }
                options.IsAllStockuped = isAllStockuped;


                //共用唯一工作包保存
                AppServiceCommon.Commit(this, () => {
                    // The after-commit callbacks are handed to AppServiceCommon.Commit as its
                    // delegate and receive the StockupDetails left by the last order processed.
                    if (this._additionalCommitAfterProcess != null) {
                        foreach (var item in _additionalCommitAfterProcess) {
                            item.Invoke(stockupProcessor.StockupDetails);
                        }
                    }
                });
                // Each distinct non-null wave of the loaded orders is refreshed once, still inside
                // the Stockup lock.
                UpdateWave(orders.Select(s => s.WAVE_ID).Distinct().RemoveNull().ToList());
            }
            // The stockup event is sent on a background task with a warehouse-scoped context. The
            // order ids are passed as task state and cast back to a sequence inside.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.unity), (orderIds, taskUnity) => {
                SendOrderStockupedMessage(taskUnity, orderIds as IEnumerable<string>);
            }, shippingOrderIds);
        }

        /// <summary>
        /// 发送订单备货成功消息: one "出库单备货" event entry per order found in v_shipping_list
        /// (as OutboundInfoService writes it).
        /// </summary>
        private void SendOrderStockupedMessage(IWmsWorkContext unity, IEnumerable<string> shippingOrderIds)
        {
            // User and session are read from the user context available inside this task and are
            // stored with every event entry.
            var user = UserContext.GetLoginUser();
            var sessionId = UserContext.GetUserSessionID();
            var whid = CommonMethod.GetWhGid(unity);
            var crud = unity.Resolve<CrudRepositoryBase>();
            // Orders are read from the v_shipping_list view by id, so ids with no row there
            // produce no event entry.
            var soeDTOs = global::SCM.WMS7.Service.WmsAutoMapper.Mapper.Map<List<v_shipping_list>, List<ShippingOrderEditDTO>>(
                crud.GetByIDs<v_shipping_list>(x => x.SHIPPING_ORDER_ID, shippingOrderIds.ToList(), false));
            // Each DTO is serialized to JSON and paired with its order id; SaveEventLogs writes
            // all pairs in one call.
            var kvps = soeDTOs.Select(x => new Tuple<string, string>(Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(x, false), x.SHIPPING_ORDER_ID)).ToList();
            global::SCM.WMS7.Service.Tools.MessageTool.SaveEventLogs("WMS", "出库单备货", kvps, user, sessionId, null, null, whid, CommonMethod.GetWh(unity), null);
        }

        /// <summary>
        /// 分页分批
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="list"></param>
        /// <param name="threedCount">每次的数量</param>
        /// <returns></returns>
        private List<List<T>> ThreedGroups<T>(List<List<T>> list, int threedCount) {
            // Folds surplus groups into the first threedCount groups. For example, 5 groups with
            // threedCount 2: sub is g1,g2; leave is g3,g4,g5; chunk size is 3/2+1 = 2. So g1 gains
            // the items of g3 and g4, and g2 gains those of g5.
            if (list.Count > threedCount) {
                List<List<T>> sub = list.Take(threedCount).ToList();
                List<List<T>> leave = list.Skip(threedCount).ToList();
                int leaveThreedCount = leave.Count / threedCount + 1;
                int indx = 0;


                foreach (var item in sub) {
                    // AddRange writes into the caller's inner lists, because sub holds the same
                    // list objects. The loop stops early when the leftover groups run out.
                    List<T> subs = leave.Skip(indx * leaveThreedCount).Take(leaveThreedCount).SelectMany(s => s).ToList();
                    if (!subs.Any()) {
                        break;
                    }
                    item.AddRange(subs);
                    indx++;
                }
                return sub;
            }
            // With threedCount or fewer groups, the input list is returned unchanged.
            return list;
        }

        /// <summary>
        /// 备货多线程内同波次的所有订单
        /// </summary>
        /// <param name="unity"></param>
        /// <returns></returns>
        private SyncResult RunSkuStockup(IWmsWorkContext unity, List<shipping_order_detail> details, IAssignInv assignInv, List<shipping_order> orders, CacheOwnerInfo cacheOwnerInfo, CacheRuleInfo cacheRuleInfo, StockupOptions options) {
            // A null or empty detail set returns an N result with a message and no exception, so a
            // thread without work only logs.
            if (details == null || !details.Any()) {
                LogEx.LogInfo($"线程没有明细可备货");
                return new SyncResult() { IS_OK = "N", ERROR_MSG = $"线程没有明细可备货" };
            }
            try {
                //处理器
                Processor.StockupProcessor stockupProcessor = unity.Resolve<Processor.StockupProcessor>();
                UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                CacheShippingOrderRelatedData relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                var lineIds = details.Select(n => n.LINE_ID).Distinct().ToList();
                var shippingOrderIds = details.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
                // Commit is prohibited while rows are built, so processor-side saves are held
                // back. ResetCommit re-enables it just before the single Commit at the end.
                unitOfWorkWrap.ProhibitCommit();
                IEnumerable<IGrouping<string, shipping_order_detail>> group = details.GroupBy(n => n.SHIPPING_ORDER_ID);
                // The view rows are loaded without tracking and only supply assignment data. The
                // detail entities are tracked so the processor's quantity updates are saved. Both
                // filter order ids and line ids separately, so the inner loop narrows them per
                // order.
                var allSeary = unitOfWorkWrap.UnitOfWork.DataContext.v_shipping_detail_list.Where(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).AsNoTracking().ToList();
                var allDetails = unitOfWorkWrap.UnitOfWork.DataContext.shipping_order_detail.Where(q => shippingOrderIds.Contains(q.SHIPPING_ORDER_ID) && lineIds.Contains(q.LINE_ID)).ToList();
                stockupProcessor.SetInvAssign(assignInv);
                stockupProcessor.SetIsAutoCommit(false);
                stockupProcessor.SetOwnerData(cacheOwnerInfo);
                stockupProcessor.SetRuleData(cacheRuleInfo);
                var stockupeds = GetStockupeds(unity, details);
                List<shipping_stockup_detail> stockups = new List<shipping_stockup_detail>();
                // Each thread works on its own copy of the shared options, and each order resolves
                // its rule and flag from the values passed in.
                options = Newtonsoft.Json.JsonConvert.DeserializeObject<StockupOptions>(Newtonsoft.Json.JsonConvert.SerializeObject(options));
                // The caller's rule id and flag are captured before the loop, so a rule written
                // into options for one order is not read as an override for the next.
                string optionsStockupRuleId = options?.StockupRuleId;
                bool isAllStockuped = options?.IsAllStockuped == true;
                foreach (var item in group) {
                    relatedData.Register(item.Key);
                    var order = orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.Key);
                    string stockupRuleId = null;
                    // Every order id present in details must also be in orders. Otherwise
                    // order.OWNER_ID throws and the catch below returns an N result for the whole
                    // thread.
                    var owner = cacheOwnerInfo.GetOwner(order.OWNER_ID, false);
                    if (owner != null) {
                        stockupRuleId = owner.STOCKUP_RULE_ID;
                    }
                    if (!string.IsNullOrWhiteSpace(optionsStockupRuleId)) {
                        stockupRuleId = optionsStockupRuleId;
                    }
                    stockup_rule setting;
                    if (!string.IsNullOrWhiteSpace(stockupRuleId)) {
                        setting = cacheRuleInfo.GetStockupRule(stockupRuleId);
                        if (options != null && isAllStockuped == false) {
                            options.IsAllStockuped = setting != null && setting.IS_WHOLE_ORDER_STOCK == "Y";
                        }
                    }
                    // This writes the resolved rule into this thread's copy of options for the
                    // processor.
                    options.StockupRuleId = stockupRuleId;
                    stockupProcessor.SetOptions(options);
                    stockupProcessor.SetRelatedData(relatedData);
                    var nowLineIds = item.Select(n => n.LINE_ID).ToList();
                    // Only the tracked details of this order whose lines were passed in are
                    // processed. The view row must exist for each one, because First throws
                    // otherwise.
                    foreach (var detail in allDetails.Where(w => w.SHIPPING_ORDER_ID == item.Key && nowLineIds.Contains(w.LINE_ID))) {
                        stockupProcessor.SetProcessData(detail, true,false, order, false);
                        stockupProcessor.SetAssingData(allSeary.First(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.LINE_ID == detail.LINE_ID));
                        // Ensures an owner→SKU list exists; every detail of the same owner and SKU
                        // in this thread gets the same list instance as its record of earlier
                        // stockups.
                        if (stockupeds != null && stockupeds.ContainsKey(detail.OWNER_ID)) {
                            if (!stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID)) {
                                stockupeds[detail.OWNER_ID].Add(detail.SKU_ID, new List<shipping_stockup_detail>());
                            }
                        } else {
                            stockupeds.Add(detail.OWNER_ID, new Dictionary<string, List<shipping_stockup_detail>>());
                            stockupeds[detail.OWNER_ID].Add(detail.SKU_ID, new List<shipping_stockup_detail>());
                        }
                        stockupProcessor.SetStockuped(stockupeds[detail.OWNER_ID][detail.SKU_ID]);
                        // CreateDetails runs before UpdateDetail. Any rows left in Stockups2 are
                        // collected for the callbacks.
                        stockupProcessor.CreateDetails();
                        stockupProcessor.UpdateDetail();
                        if (stockupProcessor.Stockups2 != null && stockupProcessor.Stockups2.Any()) {
                            stockups.AddRange(stockupProcessor.Stockups2);
                        }
                    }
                }
                // Before-commit callbacks run once per thread with every stockup row collected
                // across all its orders.
                if (this._additionalCommitBeforeProcess != null) {
                    foreach (var item in _additionalCommitBeforeProcess) {
                        item.Invoke(stockups);
                    }
                }
                unitOfWorkWrap.ResetCommit();
                unitOfWorkWrap.Commit();
                if (this._additionalCommitAfterProcess != null) {
                    foreach (var item in _additionalCommitAfterProcess) {
                        item.Invoke(stockups);
                    }
                }
            } catch (Exception ex) {
                // Logs the distinct SKU ids involved and returns N with the exception message. An
                // exception from the after-commit callbacks also lands here, after the data was
                // committed.
                LogEx.LogError(string.Join(",", details.Select(n => n.SKU_ID).Distinct().ToArray()) + "备货异常");
                LogEx.LogError(ex);
                return new SyncResult() { IS_OK = "N", ERROR_MSG = ex.Message };
            }
            return new SyncResult() { IS_OK = "Y" };
        }

        /// <summary>
        /// 处理指定的订单信息
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        protected List<SyncResult> OrderProcessAsPossible<T>(string shippingOrderId, string processDescr,
            Func<List<decimal>> getProcessLineIdFunc,
            Func<IEnumerable<IGrouping<decimal,T>>> processGroupFunc,
            Action<BatchProcess<decimal>> batchProcessFillAction,
            Func<List<T>, decimal> batchProcessFunc,
            OutboundFlowAbstratorProcessor processor,
            bool isWholeOrderProcess = false,
            bool isDetached = false) {
            List<SyncResult> result = new List<SyncResult>();
            string waveId = null;
            // The lock is keyed by this order, expires after 30 minutes and is held until the
            // header update finishes; the event-log task and wave refresh run after release.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId)) {
                lockManager.SetExpireTime(30 * 60 * 1000);
                lockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                lockManager.Lock();
                var cacheManager = Unity.Resolve<CacheManagerEx>();
                //记录当前处理描述信息
                cacheManager.Set(new string[] { "ShippingOrderProcessingDescr", shippingOrderId }, processDescr, lockManager.ExpireSecondTime);

                // With no lines to process, the empty result is returned and the lock is released
                // by the using block; InitProcess is never called.
                var processLineIds = getProcessLineIdFunc.Invoke();
                if (!processLineIds.Any()) {
                    //没有需要处理的
                    return result;
                }
                InitProcess(processor);
                // Both batch helpers return an anonymous object, so dynamic is used to read its
                // ProcessResult and TotalQty members.
                dynamic processCount;
                //明细行比较多时分任务处理
                if (isWholeOrderProcess) {
                    // In whole-order mode the detached setting comes from the caller and is not
                    // reset here. In per-batch mode it turns on above 200 lines: 250 lines gives
                    // true, 150 gives false, and it is reset afterwards.
                    this.UnitOfWorkWrap.SetDetachedCommitted(isDetached);
                    processCount = BatchProcessWholeOrder(shippingOrderId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, lockManager.ExpireSecondTime);
                    result.AddRange(processCount.ProcessResult);
                } else {
                    this.UnitOfWorkWrap.SetDetachedCommitted(processLineIds.Count > 200);
                    processCount = BatchProcess(shippingOrderId, processLineIds, processGroupFunc, batchProcessFillAction, batchProcessFunc, cacheManager, lockManager.ExpireSecondTime);
                    this.UnitOfWorkWrap.ResetDetachedCommitted();
                    result.AddRange(processCount.ProcessResult);
                }
                //最后处理主单
                if (processCount.TotalQty > 0) {
                    // An order-level result is added only when something was processed. If every
                    // group failed or processed zero, there is no header update, waveId stays null
                    // and the wave refresh does nothing.
                    var orderResult = new SyncResult {
                        IS_OK = "Y",
                        DATA_ID = shippingOrderId
                    };
                    result.Add(orderResult);
                    //存在过单次数为0，允许重复操作，批量操作可能数量已经处理为0
                    if (!UpdateShippingOrder(shippingOrderId, processCount.TotalQty, processor)) {
                        // A failed header update turns the order result into N and returns early,
                        // skipping the event-log task and the wave refresh.
                        orderResult.IS_OK = "N";
                        orderResult.ERROR_MSG = "更新主单[" + shippingOrderId + "]失败";
                        return result;
                    }
                    // The wave id is read from the processor's order after the header update, for
                    // the refresh outside the lock.
                    waveId = processor.Order.WAVE_ID;
                }
            }
            // Event logs are sent on a background warehouse-scoped task after the order lock is
            // released.
            TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), taskUnity => {
                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
            });
            this.UpdateWave(waveId);
            return result;
        }

        protected ShippingOrderOptions InitOptions() {
            // Defaults for batch flows. InitWholeOrderProcess, ShippedExecute and
            // ExecuteWholeOrderCancelToNew start from these and override single flags.
            return new ShippingOrderOptions {
                IsNotReloadDetail = true, //批量操作内部会缓存明细，故不需要更新订单内部再处理获取
                ProhibitUpdateOrder = true, //批量操作内部会处理主单数据汇总
                IsExecuteDetailTimestamp = true, //批量操作内部会记录明细时间戳
                IsAutoCalcHasStockup = true, //备货量会处理，不需要内部再处理
                IsNoUsingSqlUpdatePick = true
            };
        }

        private ShippingOrderOptions InitManualOptions(Func<ShippingOrderOptions> initOptionsFunc = null) {
            // Starts from the caller's factory, or from empty options, and then forces three flags
            // to true. ProhibitUpdateOrder and IsNoUsingSqlUpdatePick stay as the factory set
            // them.
            var options = initOptionsFunc != null ? initOptionsFunc() : new ShippingOrderOptions();
            options.IsNotReloadDetail = true;
            options.IsExecuteDetailTimestamp = true;
            options.IsAutoCalcHasStockup = true;
            return options;
        }

        /// <summary>
        /// 操作流程初始化
        /// </summary>
        /// <param name="processor"></param>
        protected void InitWholeOrderProcess(OutboundFlowAbstratorProcessor processor, bool includeDetailTimestamp = true) {
            // Same defaults as InitProcess, except that the header is updated by the processor and
            // detail timestamps follow includeDetailTimestamp.
            var options = InitOptions();
            options.IsExecuteDetailTimestamp = includeDetailTimestamp;
            //触发用库作业只更新表头
            options.ProhibitUpdateOrder = false;
            InitProcess(processor, options);
        }

        /// <summary>
        /// 操作流程初始化
        /// </summary>
        /// <param name="processor"></param>
        protected void InitProcess(OutboundFlowAbstratorProcessor processor) {
            InitProcess(processor, InitOptions());
        }

        /// <summary>
        /// 更新主单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="totalQty"></param>
        /// <param name="processor"></param>
        /// <returns></returns>
        protected bool UpdateShippingOrder(string shippingOrderId, decimal totalQty, OutboundFlowAbstratorProcessor processor) {
            // Commit is prohibited before the processor recalculates the header from totalQty and
            // _isRefreshOrder. Any exception is logged and turned into false, and the caller
            // decides whether that fails the order.
            try {
                UnitOfWorkWrap.ProhibitCommit();
                processor.ResetToUpdateOrder(totalQty, this._isRefreshOrder);
                processor.UpdateOrder();
                //AppServiceCommon.Commit(this)是保存本次请求数据的，UnitOfWorkWrap.Commit()是保存的大事务周期的而且不是当前主单的数据
                //因BatchProcessWholeOrderCancelToNew中已经commit了当前主单的数据，这里不能再重复保存，因正常UnitOfWork管理是根据分析的当前实体的状态区分新增修改的，重复保存会异常，故不能再用UnitOfWorkWrap.Commit()
                AppServiceCommon.Commit(this, () => { });
                return true;
            } catch (Exception ex) {
                LogEx.LogError("更新主单[" + shippingOrderId + "]失败:" + JsonEx.JsonConvert.JsonSerializer(ex));
            }
            return false;
        }

        /// <summary>
        /// Two-argument calls bind to this overload, because C# prefers a candidate that needs no
        /// default arguments. The message names the cached manual-processing description, or a
        /// fixed default text when none is cached.
        /// </summary>
        protected static string GetConcurrencyMsg(string shippingOrderId, CacheManagerEx cacheManager) {
            return C.R(string.Format("{0}正在执行{1},请重试", shippingOrderId, C.R(cacheManager.Get<string>("ShippingOrderManualProcessingDescr", shippingOrderId) ?? "手工操作")));
        }

        /// <summary>
        /// A null order passes a null id, which UpdateWave(string) ignores.
        /// </summary>
        protected void UpdateWave(shipping_order order) {
            UpdateWave(order?.WAVE_ID);
        }

        /// <summary>
        /// 更新波次汇总已经状态
        /// </summary>
        /// <param name="waveIds"></param>
        protected void UpdateWave(IEnumerable<string> waveIds) {
            // Returns when there is nothing to refresh. Otherwise every entry is passed on, nulls
            // included, where empty ids are skipped; duplicates here are refreshed once per
            // occurrence.
            if (waveIds == null || !waveIds.RemoveNull().Any()) {
                return;
            }
            foreach (var item in waveIds) {
                UpdateWave(item);
            }
        }

        /// <summary>
        /// Called by the Action-based OrderProcessLockWrap overloads for each order after its lock
        /// is taken. ShippedExecute assigns it in lock-by-order mode, and it stays set on this
        /// instance afterwards.
        /// </summary>
        public Action<string> FillOrderDataFunc { get; set; }

        protected bool IsOrderNeedDetached(List<OrderDetailAction> processCount) {
            // Up to 10 orders need detached commits only when their lines total more than 100. For
            // example, 40+40+30 = 110 gives true and 40+40 gives false; any count above 10 orders
            // always gives true.
            if (processCount.Count <= 10) {
                return processCount.Sum(n => n.LineIds.Count) > 100;
            }
            return true;
        }

        protected List<OrderDetailAction> GetOrderDetailProcess(List<shipping_pick_detail> allPicks) {
            // Distinct order/line pairs from the pick rows, grouped per order; a pick row with a
            // null ORDER_LINE_ID throws on Value.
            return allPicks.Select(n => new { n.SHIPPING_ORDER_ID, LINE_ID = n.ORDER_LINE_ID.Value }).Distinct().GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new OrderDetailAction {
                OrderId = n.Key,
                LineIds = n.Select(m => m.LINE_ID).ToList()
            }).ToList();
        }

        protected List<OrderDetailAction> GetOrderDetailProcess(List<shipping_order_detail> allDetails) {
            // Unlike the pick overload there is no Distinct, so a line id repeated in the input is
            // repeated in LineIds.
            return allDetails.Select(n =>new { n.SHIPPING_ORDER_ID, n.LINE_ID }).GroupBy(n => n.SHIPPING_ORDER_ID).Select(n => new OrderDetailAction {
                OrderId = n.Key,
                LineIds = n.Select(m => m.LINE_ID).ToList()
            }).ToList();
        }

        protected void TrackingOrder(ShippingOrderRelatedData shippingRelatedData) {
            // Header, process record and process list are tracked by the wrapper, so the commit
            // saves their changes as updates instead of treating them as new rows.
            UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrder());
            UnitOfWorkWrap.Tracking(shippingRelatedData.GetOrderProcess());
            UnitOfWorkWrap.Trackings(shippingRelatedData.GetAllProcess());
        }

        protected void TrackingOrderPacking(IShippingPackingRelatedData packingRelatedData) {
            // Tracks the current packing header, its details and detail lists for the same reason.
            UnitOfWorkWrap.Tracking(packingRelatedData.GetOrder());
            UnitOfWorkWrap.Trackings(packingRelatedData.GetDetails());
            UnitOfWorkWrap.Trackings(packingRelatedData.GetDetailList());
        }

        /// <summary>
        /// OrderManualProcess passes "ShippingOrderProcessingDescr" here, so a manual operation
        /// blocked by a batch run reports the batch description rather than the manual one.
        /// </summary>
        protected static string GetConcurrencyMsg(string shippingOrderId, CacheManagerEx cacheManager, string msgCacheKey = "ShippingOrderManualProcessingDescr") {
            return C.R(string.Format("{0}正在执行{1},请重试", shippingOrderId, C.R(cacheManager.Get<string>(msgCacheKey, shippingOrderId) ?? "手工操作")));
        }

        /// <summary>
        /// 设置额外的处理类
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetShippingAdditionalProcess(IDataProcessor<shipping_pick_detail> additionalProcess) {
            this.shippingAdditionalProcess = additionalProcess;
        }

        /// <summary>
        /// 强配、分配、拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="processData"></param>
        /// <param name="processMaxStatus"></param>
        public void ManualProcessShippingOrder(string shippingOrderId, Dictionary<decimal, decimal?> processData, int processMaxStatus, List<shipping_pick_detail> pickDatas = null, bool isWavePickTask = false, List<ShippingPickDetailQueryDTO> pickDtoDatas = null, bool isCheckAllocatedQty = true) {
            // One manager locks each requested line of the order, keyed by order and line, for 30
            // minutes. All line locks stay held until the commit, messages and wave refresh are
            // done.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId)) {
                lockManager.SetExpireTime(30 * 60 * 1000);
                lockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                foreach (var lineId in processData.Keys) {
                    lockManager.Init(shippingOrderId, lineId);
                    lockManager.Lock();
                }
                // 明细行号
                var lineIds = processData.Keys;
                // 分配的处理器
                AllocationProcessor allocationProc = this.Unity.Resolve<AllocationProcessor>();
                // 拣货的处理器
                PickProcessor pickProc = this.Unity.Resolve<PickProcessor>();
                // 发货的处理器
                ShippingProcessor shippingProc = this.Unity.Resolve<ShippingProcessor>();
                allocationProc.SetRuleData(this.Unity.Resolve<CacheRuleInfo>());
                CacheShippingOrderRelatedData shippingOrderRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
                // Only the requested lines of this one order are loaded, through the detail
                // predicate passed to Fill.
                shippingOrderRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(), null, null, null, null, null, null, null, n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID));
                shippingOrderRelatedData.Register(shippingOrderId);
                List<shipping_order_detail> orderDetail = shippingOrderRelatedData.GetDetails();
                // Validation rejects the whole request before any processor runs: no rows, a
                // missing line, or a cancelled or closed line.
                if (!orderDetail.Any()) {
                    throw new BusinessException(C.R("数据不存在或已删除"));
                }
                var exceptOrderStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                foreach (var item in processData) {
                    shipping_order_detail detail = orderDetail.FirstOrDefault(n => n.LINE_ID == item.Key);
                    if (detail == null) {
                        throw new BusinessException(C.R(string.Format("行号{0}，数据不存在或已删除", item.Key)));
                    }
                    if (exceptOrderStatus.Contains(detail.ORDER_STATUS_SC)) {
                        throw new BusinessException(C.R(string.Format("行号{0}，状态不允许操作", item.Key)));
                    }
                    if (isCheckAllocatedQty) {
                        // Worked check: ORDER 10, ALLOCATED 3, PICKED 2, SHIPPED 1 gives 10−3−2−1
                        // = 4, so 5 fails and 4 passes. A null quantity compares false under
                        // lifted operators and passes.
                        var processQty = item.Value;
                        var noAllocateQty = detail.ORDER_QTY - detail.ALLOCATED_QTY;
                        var noPickedQty = noAllocateQty - detail.PICKED_QTY;
                        var noShippedQty = noPickedQty - detail.SHIPPED_QTY;
                        if (processQty > noShippedQty) {
                            throw new BusinessException(C.R(string.Format("行号{0}，数量有误", item.Key)));
                        }
                    }
                }
                List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();
                // All three processors stage changes only; the single AppServiceCommon.Commit
                // below saves allocation, pick and shipping together.
                allocationProc.DisabledAutoCommit();
                pickProc.DisabledAutoCommit();
                shippingProc.DisabledAutoCommit();
                allocationProc.SkipStep = OrderOptionStep.Pick;
                allocationProc.IsUsedNewUpdateOrder = true;
                ((OutboundFlowAbstratorProcessor)allocationProc).SetOptions(new ShippingOrderOptions {
                    IsCheckOrderStatus = false
                });
                allocationProc.SetWavePickTask(isWavePickTask);
                pickProc.SetRelatedData(shippingOrderRelatedData);
                pickProc.SetOptions(new ShippingOrderOptions {
                    IsNotReloadDetail = true,
                    IsCheckOrderStatus = false
                });
                pickProc.SkipStep = OrderOptionStep.Pick;
                pickProc.SetIsProcessIgnoreStatus(true);
                pickProc.IsUsedNewUpdateOrder = true;
                shippingProc.SetRelatedData(shippingOrderRelatedData);
                shippingProc.SetOptions(new ShippingOrderOptions {
                    IsNotReloadDetail = true,
                    IsCheckOrderStatus = false
                });
                shippingProc.SkipStep = OrderOptionStep.Shipping;
                shippingProc.SetIsProcessIgnoreStatus(true);
                shippingProc.IsUsedNewUpdateOrder = true;
                // Line quantities are set first, then explicit pick rows or pick DTOs when given;
                // each call uses its own SetProcessData overload.
                allocationProc.SetProcessData(processData);
                if (pickDatas != null) {
                    allocationProc.SetProcessData(pickDatas);
                }
                if (pickDtoDatas != null) {
                    allocationProc.SetProcessData(pickDtoDatas);
                }
                allocationProc.Exceute(shippingOrderId);
                // Each stage feeds the next: allocation's PickDetails go to pick, and pick's go to
                // shipping. A processMaxStatus below Picked stops after allocation.
                if (processMaxStatus >= OrderStatus.Picked) {
                    pickProc.SetProcessData(allocationProc.PickDetails);
                    pickProc.Exceute(shippingOrderId);
                }
                if (processMaxStatus >= OrderStatus.Shipped) {
                    shippingProc.SetProcessData(pickProc.PickDetails);
                    shippingProc.Exceute(shippingOrderId);
                }
                //发货额外的后处理
                shippingAdditionalProcess?.Exceute((processMaxStatus >= OrderStatus.Picked) ? pickProc.PickDetails : allocationProc.PickDetails);
                // The commit is labelled "分-拣-发". Messages and the wave refresh follow, still
                // inside the line locks.
                AppServiceCommon.Commit(this, "分-拣-发");
                AppServiceCommon.SendMessage(Unity);
                UpdateWave(shippingOrderRelatedData.GetOrder());
            }
        }


        /// <summary>
        /// 按照订单整单取消备货
        /// 注意：该方法务必要独立生成一个任务线程，否则处理多个订单时会影响锁定
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <returns></returns>
        public void WholeOrderCancelToNew(string shippingOrderId) {
            // Runs the batch overload for one id and throws the first failure message. An empty
            // result, for example when the order has no details, returns silently.
            var syncResult = WholeOrderCancelToNew(new List<string>() { shippingOrderId }, false);
            if (syncResult.Count > 0) {
                if (syncResult.Any(n => n.IS_OK == "N")) {
                    throw new BusinessException(syncResult.First(n => n.IS_OK == "N").ERROR_MSG);
                }
            }
        }

        public List<SyncResult> ExecuteWholeOrderCancelToNew(List<string> shippingOrderIds, WholeOrderBatchProcess batchProcess, bool isCancelWave = false) {
            // New tracking is switched on before locking, so entities tracked by earlier work in
            // this request are not carried into the cancel commits.
            this.UnitOfWorkWrap.UsingNewTracking();
            // Every order in the call stays locked until all of them are processed and the waves
            // are refreshed.
            return OrderProcessLockWrap(shippingOrderIds, lockManager => {
                List<SyncResult> result = new List<SyncResult>();
                IOutboundCancelFlowProcessorFactory outboundFlowProcessFactory = this.Unity.Resolve<IOutboundCancelFlowProcessorFactory>();
                OrderExistsValidation orderExistsValidation = this.unity.Resolve<OrderExistsValidation>();
                CacheShippingOrderRelatedData relatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
                IShippingPackingFillData packingFillData = this.Unity.Resolve<IShippingPackingFillData>();
                IShippingPackingRelatedData packingRelatedData = this.Unity.Resolve<IShippingPackingRelatedData>();
                int[] exceptOrderStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                var allDetails = new List<shipping_order_detail>();
                var allShippingPicks = new List<shipping_pick_detail>();
                var allShippingHistoryDetails = new List<shipping_detail_history>();
                if (batchProcess.LargeLineBatchDealData != null) {
                    //大批量明细处理策略中已经加载了明细，故无需加载避免性能（内存）浪费
                    ((ShippingOrderRelatedData)relatedData).Register((shipping_order)null);
                }
                //这里走的是批量查询，查询条件至少需要订单号，故需二次过滤
                relatedData.Fill(shippingOrderIds, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), allDetails, new List<shipping_trade_partner>(), new List<shipping_transport>(), new List<shipping_udf>(), new List<shipping_stockup_detail>(), null, allShippingPicks, allShippingHistoryDetails);
                // No details for any requested order returns an empty result, so no order gets an
                // entry.
                if (!allDetails.Any()) {
                    return result;
                }
                // Packings are looked up for all orders at once; their details are filled in one
                // batch before the per-order loop.
                var allPacking = packingRelatedData.GetPackings(shippingOrderIds);
                var allPackingIds = allPacking.Select(n => n.SHIPPING_PACKING_ID).ToList();
                //这里走的批量查询，查询条件至少需要订单号，故需二次过滤
                packingFillData.Fill(allPackingIds, new List<shipping_packing>(), new List<shipping_packing_detail>(), new List<shipping_packing_detail_list>());
                PrepareCacheData(allShippingPicks, allShippingHistoryDetails.Count > 0);
                var options = InitOptions();
                options.IsDealWhloleDetail = true;
                options.IsNoUsingSqlUpdatePick = true;
                options.IsUpdateOrderNotBySql = true;
                options.IsExecuteDetailTimestamp = false;
                options.ProhibitUpdateOrder = false;//取消备货不能走手动更新订单，如果走不更新订单快照里的米面积、体积、重量则会丢失
                options.IsIgnoreHasStockup = true;
                options.IsIgnoreContainer = true;
                options.IsIgnoreSerial = true;
                options.IsNewUpdateOrder = true;//整单备货不清零已拣货量
                options.IsBatchDealDetail = batchProcess.LargeLineBatchDealData != null;
                options.IsSendMessageEnableSequence = true;
                //波次生成拣货任务时不能反写订单，而且还要根据优先级把后面可以继续调用取消备货，取消备货走监控避免UI卡死
                options.IsCheckIsGeneratedWavePickTask = !isCancelWave;
                // Builds one entry per order with its line ids, and these entries drive the loop
                // below, so orders without details are never visited.
                var processCount = GetOrderDetailProcess(allDetails);
                //没有拣货单的情况下明细行比较多时分批处理（含2种情况 1-w 走大批量明细数部分 2-订单明细行数量超限的也即走明细行量过多的逻辑到了这一层则分页处理）
                var allowDetached = ((batchProcess.HasLargeLineCountData || IsOrderNeedDetached(processCount)));
                // The detached-commit choice is made once for the whole call, from the large-data
                // flag or from the order and line counts.
                this.UnitOfWorkWrap.SetDetachedCommitted(allowDetached);
                foreach (var orderAction in processCount) {
                    // Each order gets its own prohibited-commit cycle. A failure resets the
                    // wrapper, records N for that order and moves on to the next.
                    this.UnitOfWorkWrap.ProhibitCommit();
                    string orderId = orderAction.OrderId;
                    try {
                        relatedData.Register(orderId);
                        orderExistsValidation.Valid();
                        string waveId = relatedData.GetOrder().WAVE_ID;
                        var packing = packingRelatedData.GetPacking(orderId);
                        packingRelatedData.Register(packing);
                        var shippingHistoryDetails = relatedData.GetShippingHistoryDetails();
                        var shippingPicks = relatedData.GetPicks();
                        var shippingStockupDetails = relatedData.GetStockupDetails();
                        var orderDetails = relatedData.GetDetails();
                        //需要追踪，否则SaveChange让其变成added，然后-可能导致还原被优化的行/或没有删除旧行
                        UnitOfWorkWrap.Trackings(orderDetails);
                        UnitOfWorkWrap.Trackings(shippingPicks);
                        UnitOfWorkWrap.Trackings(shippingHistoryDetails);
                        UnitOfWorkWrap.Trackings(shippingStockupDetails);
                        TrackingOrder(relatedData);
                        TrackingOrderPacking(packingRelatedData);
                        this.preProcess?.Exceute();
                        // Steps in these states are not cancelled. When a wave is being cancelled,
                        // the wave step is removed from the list so it is undone as well.
                        List<int> openAndCompleteOrderStatus = new List<int> { OrderOptionStep.New, OrderOptionStep.Wave, OrderOptionStep.Closed, OrderOptionStep.Cancelled };
                        if (isCancelWave) {
                            //取消波次时需要处理单据上待下发的状态，使其处于初审状态
                            openAndCompleteOrderStatus.Remove(OrderOptionStep.Wave);
                        }
                        // Steps are undone from the highest SEQ_NO down, skipping process entries
                        // still new. For example, allocate (1), pick (2) and review (3) are
                        // cancelled as review, pick, allocate.
                        var orderSteps = relatedData.GetAllProcess().Where(n => !openAndCompleteOrderStatus.Contains(n.EXECUTE_OPSTEP_SC) && !(n.PROCESS_STATUS == ProcessStatus.New)).OrderByDescending(n => n.SEQ_NO).ToList();
                        foreach (var item in orderSteps) {
                            // A step with no cancel processor throws; the per-order catch records
                            // it as N and that order is not committed.
                            IOutboundCancelFlowProcessor processor = outboundFlowProcessFactory.Create(item.EXECUTE_OPSTEP_SC);
                            if (processor == null) {
                                throw new BusinessException(string.Format(C.R("不支持取消{0}"), item.EXECUTE_OPSTEP_DESCR));
                            }
                            processor.SetOptions(options);
                            processor.SetRelatedData(relatedData);
                            processor.Exceute(orderId);
                        }
                        this.additionalProcess?.Exceute();
                        // An expired lock fails this order before its commit, so nothing of it is
                        // saved.
                        if (lockManager.IsExpired) {
                            throw new BusinessException("锁定超时,请重试");
                        }
                        //整单取消备货，这里有长的存储过程不能保存主单，反正主单不需要重新计算，而且锁定失效万一保存完主单后存储过程保存明细就麻烦了
                        AppServiceCommon.Commit(this);//用于追踪最后保存持久化，,但所有的SaveChanges()都会保存当前订单，多个订单这样在当前订单处理完后冗余保存就会产生锁
                        result.Add(new SyncResult {
                            IS_OK = "Y",
                            ShippingOrderId = orderId
                        });
                        // The wave id is recorded only after a successful commit, so only waves of
                        // cancelled orders are refreshed.
                        AddWaveId(waveId);
                    } catch (Exception ex) {
                        this.UnitOfWorkWrap.Reset();
                        result.Add(new SyncResult {
                            IS_OK = "N",
                            ShippingOrderId = orderId,
                            ERROR_MSG = ex.Message
                        });
                        LogEx.LogError(ex);
                    }
                    // Once the lock has expired the loop stops, and the remaining orders get no
                    // result entry at all.
                    if (lockManager.IsExpired) {
                        break;
                    }
                }
                // Event logs go to a background task, and the collected waves are refreshed while
                // the order locks are still held.
                TaskContextExtensions.RunAsync(new TaskContextWithWh(this.Unity), taskUnity => {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                });
                UpdateWave(this.WaveIds);
                return result;
            });
        }


        /// <summary>
        /// 设置保存订单前执行的额外处理
        /// </summary>
        /// <param name="additionalProcess"></param>
        public void SetSaveOrderAdditionalProcess(List<Action<CacheShippingOrderRelatedData>> additionalProcess) {
            this._additionalSaveOrderCommitBeforeProcess = additionalProcess;
        }

        private List<string> GetShippingOrderUniqueKeys(List<ShippingOrderEditDTO> editDTOs) {
            // Keys come from GetShippingOrderUniqueKey per DTO; null or empty keys are dropped, so
            // the result can be shorter than the input.
            var shippingOrderUniqueKeys = new List<string>();
            foreach (var editDTO in editDTOs) {
                string shippingOrderUniqueKey = GetShippingOrderUniqueKey(editDTO);
                if (!string.IsNullOrEmpty(shippingOrderUniqueKey)) {
                    shippingOrderUniqueKeys.Add(shippingOrderUniqueKey);
                }
            }
            return shippingOrderUniqueKeys;
        }

        /// <summary>
        /// 强配、分配、拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="processData"></param>
        /// <param name="processMaxStatus"></param>
        public void ManualProcessShippingOrderNoCommit(string shippingOrderId, Dictionary<decimal, decimal?> processData, int processMaxStatus, List<shipping_pick_detail> pickDatas = null, bool isWavePickTask = false) {
            // Same locking, validation and processor chain as ManualProcessShippingOrder, but
            // without a commit here: the caller must commit. Messages and the wave refresh still
            // run inside the line locks.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ShippingOrderProcessing", shippingOrderId)) {
                lockManager.SetExpireTime(30 * 60 * 1000);
                lockManager.SetWhId(CommonMethod.GetWhGid(this.unity));
                foreach (var lineId in processData.Keys) {
                    lockManager.Init(shippingOrderId, lineId);
                    lockManager.Lock();
                }
                // 明细行号
                var lineIds = processData.Keys;
                // 分配的处理器
                AllocationProcessor allocationProc = this.Unity.Resolve<AllocationProcessor>();
                // 拣货的处理器
                PickProcessor pickProc = this.Unity.Resolve<PickProcessor>();
                // 发货的处理器
                ShippingProcessor shippingProc = this.Unity.Resolve<ShippingProcessor>();
                allocationProc.SetRuleData(this.Unity.Resolve<CacheRuleInfo>());
                CacheShippingOrderRelatedData shippingOrderRelatedData = this.Unity.Resolve<CacheShippingOrderRelatedData>();
                shippingOrderRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(), null, null, null, null, null, null, null, n => n.SHIPPING_ORDER_ID == shippingOrderId && lineIds.Contains(n.LINE_ID));
                shippingOrderRelatedData.Register(shippingOrderId);
                // Lot attributes are filled for the registered order before allocation, and the
                // related data is filled again after allocation with the new pick rows.
                shippingOrderRelatedData.FillLotAttr(new List<lot_attribute>());
                List<shipping_order_detail> orderDetail = shippingOrderRelatedData.GetDetails();
                if (!orderDetail.Any()) {
                    throw new BusinessException(C.R("数据不存在或已删除"));
                }
                var exceptOrderStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                foreach (var item in processData) {
                    shipping_order_detail detail = orderDetail.FirstOrDefault(n => n.LINE_ID == item.Key);
                    if (detail == null) {
                        throw new BusinessException(C.R(string.Format("行号{0}，数据不存在或已删除", item.Key)));
                    }
                    if (exceptOrderStatus.Contains(detail.ORDER_STATUS_SC)) {
                        throw new BusinessException(C.R(string.Format("行号{0}，状态不允许操作", item.Key)));
                    }
                    // The quantity check always runs here; there is no flag to skip it.
                    var processQty = item.Value;
                    var noAllocateQty = detail.ORDER_QTY - detail.ALLOCATED_QTY;
                    var noPickedQty = noAllocateQty - detail.PICKED_QTY;
                    var noShippedQty = noPickedQty - detail.SHIPPED_QTY;
                    if (processQty > noShippedQty) {
                        throw new BusinessException(C.R(string.Format("行号{0}，数量有误", item.Key)));
                    }
                }
                List<shipping_pick_detail> shippingPickDetails = new List<shipping_pick_detail>();
                allocationProc.DisabledAutoCommit();
                pickProc.DisabledAutoCommit();
                shippingProc.DisabledAutoCommit();
                allocationProc.SkipStep = OrderOptionStep.Pick;
                allocationProc.IsUsedNewUpdateOrder = true;
                allocationProc.SetWavePickTask(isWavePickTask);
                // Allocation options allow partial allocation and skip the order-status check.
                allocationProc.SetOptions(new ShippingOrderAllocationOptions {
                    AllowPartAllocation = true,
                    IsCheckOrderStatus = false,
                    IsRecordAlreadyAllocateInvs = true  //备货时已经计算过了
                });
                shippingProc.SetRelatedData(shippingOrderRelatedData);
                shippingProc.SetOptions(new ShippingOrderOptions {
                    IsNotReloadDetail = true,
                    IsCheckOrderStatus = false
                });
                shippingProc.SkipStep = OrderOptionStep.Shipping;
                shippingProc.SetIsProcessIgnoreStatus(true);
                shippingProc.IsUsedNewUpdateOrder = true;

                allocationProc.SetProcessData(processData);
                if (pickDatas != null) {
                    allocationProc.SetProcessData(pickDatas);
                }
                allocationProc.Exceute(shippingOrderId);

                //分配后重新加入已分配的新明细行数据
                shippingOrderRelatedData.Fill(allocationProc.PickDetails, new List<lot_attribute>());
                // The pick processor is configured only when the pick stage will run. Shipping
                // uses pickProc.PickDetails, so it depends on the pick stage having run first.
                if (processMaxStatus >= OrderStatus.Picked) {
                    pickProc.SetRelatedData(shippingOrderRelatedData);
                    pickProc.SetOptions(new ShippingOrderOptions {
                        IsNotReloadDetail = true,
                        IsCheckOrderStatus = false
                    });
                    pickProc.SkipStep = OrderOptionStep.Pick;
                    pickProc.SetIsProcessIgnoreStatus(true);
                    pickProc.IsUsedNewUpdateOrder = true;
                    pickProc.SetProcessData(allocationProc.PickDetails);
                    pickProc.Exceute(shippingOrderId);
                }
                if (processMaxStatus >= OrderStatus.Shipped) {
                    shippingProc.SetProcessData(pickProc.PickDetails);
                    shippingProc.Exceute(shippingOrderId);
                }
                //发货额外的后处理
                shippingAdditionalProcess?.Exceute((processMaxStatus >= OrderStatus.Picked) ? pickProc.PickDetails : allocationProc.PickDetails);
                // Messages and the wave refresh run without a commit in this method.
                AppServiceCommon.SendMessage(Unity);
                UpdateWave(shippingOrderRelatedData.GetOrder());
            }
        }

        /// <summary>
        /// 批处理方法
        /// </summary>
        protected object BatchProcess<T>(string shippingOrderId, List<decimal> processLineIds, Func<IEnumerable<IGrouping<decimal, T>>> processGroupFunc, Action<BatchProcess<decimal>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            // Lines are processed in batches of 100. Each pass fills the next batch, then runs and
            // commits every group from processGroupFunc separately.
            var processResult = new List<SyncResult>();
            var shippingOrderCacheData = unity.Resolve<CacheOwnerInfo>();
            decimal totalQty = 0;

            var concurrentMessage = GetConcurrencyMsg(shippingOrderId, cacheManager);
            // The start time is taken once, so the time budget covers the whole call, not each
            // batch.
            var startTime = DateTime.Now;

            var batchSize = 100;
            var batchProcess = new BatchProcess<decimal>(processLineIds, batchSize);
            while (!batchProcess.IsProcessEnd)
            {
                var isExpired = false;
                //完成钻当前时间批次数据填充
                batchProcessFillAction(batchProcess);

                //可设置时间如10S,20S内完成批次数据处理
                foreach (var group in processGroupFunc())
                {
                    try
                    {
                        //处于性能，会采用0锁的方式
                        using (var quantumLockProxy =
                            FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.
                            GetQuantumAtomicCacheManager<OrderOperationDesc>(
                                "ShippingOrderManualProcessing",
                                shippingOrderId
                            ))
                        {
                            // Checks that no manual operation is using the order, retrying once,
                            // before each group. The cached manual description is passed as the
                            // operator text for any conflict.
                            quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                            quantumLockProxy.SetOperatorDescr(cacheManager.Get<string>(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }));
                            quantumLockProxy.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                        }

                        // Each group has its own prohibited-commit cycle and commit. A failing
                        // group is reset and recorded as N with its key as the line id; its
                        // quantity is not counted and later groups still run.
                        UnitOfWorkWrap.ProhibitCommit();
                        var items = group.ToList();
                        var groupTotalQty = batchProcessFunc(items);
                        AppServiceCommon.Commit(this, concurrentMessage);
                        completedProcess?.Exceute();
                        // Only committed groups add to totalQty; the caller updates the header
                        // only when the sum is above zero.
                        totalQty += groupTotalQty;

                        //如果超时则进行下一批次获取，保证连接时间不要超时
                        if (DateTimeExtensions.IsExpiredSecond(startTime, DateTime.Now, expireSecondTime, 10))
                        {
                            isExpired = true;
                            break;
                        }
                    }
                    catch (Exception eq)
                    {
                        UnitOfWorkWrap.Reset();
                        processResult.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = shippingOrderId,
                            DATA_LINE_ID = group.Key.ToString(),
                            ERROR_MSG = eq.Message
                        });
                    }
                }

                //执行时间超时自动结束，反馈给调用方，调用方重新调用以实现多批次处理功能
                if (isExpired)
                {
                    break;
                }
            }
            // OrderProcessAsPossible reads the result as ProcessResult and TotalQty.
            return new
            {
                ProcessResult = processResult,
                TotalQty = totalQty
            };
        }

        /// <summary>
        /// 整单批处理: every line of the order is filled at once and all groups are processed under
        /// one commit, so the order is done whole or, on a failure, not at all.
        /// </summary>
        protected object BatchProcessWholeOrder<T>(string shippingOrderId, List<decimal> processLineIds, Func<IEnumerable<IGrouping<decimal, T>>> processGroupFunc, Action<BatchProcess<decimal>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc, CacheManagerEx cacheManager, int expireSecondTime)
        {
            var processResult = new List<SyncResult>();
            decimal totalQty = 0;
            var concurrentMessage = GetConcurrencyMsg(shippingOrderId, cacheManager);
            // The batch size equals the line count, so one fill covers every line of the order.
            var batchProcess = new BatchProcess<decimal>(processLineIds, processLineIds.Count);
            batchProcessFillAction(batchProcess);
            try
            {
                // As in BatchProcess: no manual operation may be using the order.
                using (var quantumLockProxy = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId))
                {
                    quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                    quantumLockProxy.SetOperatorDescr(cacheManager.Get<string>(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }));
                    quantumLockProxy.MakesureNoUsing(FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                }

                UnitOfWorkWrap.ProhibitCommit();
                foreach (var group in processGroupFunc())
                {
                    totalQty += batchProcessFunc(group.ToList());
                }
                AppServiceCommon.Commit(this, concurrentMessage);
                completedProcess?.Exceute();
            }
            catch (Exception eq)
            {
                UnitOfWorkWrap.Reset();
                // Any failure resets the wrapper and zeroes totalQty, even when earlier groups
                // ran. For example, groups worth 5 and 3 followed by a failure give 0, so the
                // caller skips the header update.
                totalQty = 0;
                processResult.Add(new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = shippingOrderId,
                    ERROR_MSG = eq.Message
                });
            }
            return new
            {
                ProcessResult = processResult,
                TotalQty = totalQty
            };
        }
        /// <summary>
        /// 复核订单消息提示
        /// </summary>
        /// <param name="dataProvide"></param>
        protected void ManuPackingPreSendMessage(Outbound.Review.ILoadDataProvide dataProvide)
        {
            // Registers the container review pre-event and sends its begin event with the
            // warehouse and both order ids. The elapsed seconds are then logged.
            var orderInfo = dataProvide.GetOrderIdInfo();
            var dt = DateTime.Now;
            var userModel = Unity.Resolve<RoleManage.DTO.WHConfigQueryDTO>();
            var messageTool = Unity.Resolve<SCM.WMS7.Service.Tools.MessageTool>();
            messageTool.RegisterStandardPreEventCode(SCM.WMS7.Service.Tools.StandardPreEventCode.OUT_PRE_CONTAINER_REVIEW_CHECK);
            messageTool.SendPreStandardBeginEventLog(new Message.DTO.WMSDTO.OutReviewOrderMessageDTO()
            {
                WH_ID = userModel.WH_ID,
                OrderId = orderInfo.OrderId,
                ShippingOrderId = orderInfo.ShippingOrderId,
            }, orderInfo.OrderId, 30);
            LogEx.LogInfo($"调用前[{SCM.WMS7.Service.Tools.StandardPreEventCode.OUT_PRE_CONTAINER_REVIEW_CHECK.GetDescription()}]执行耗时:{(DateTime.Now - dt).TotalSeconds}");
        }
        /// <summary>
        /// Takes the manual-processing lock for the order, retrying once, plus a line lock and a
        /// SKU lock when these are given. It caches processDescr so batch runs report it, then runs
        /// processFunc under one commit, sends messages and refreshes the wave. Conflict messages
        /// read the batch-process description.
        /// </summary>
        protected void OrderManualProcess(string shippingOrderId, string processDescr, OutboundFlowAbstratorProcessor processor, Action processFunc, string skuId = null, decimal? lineId = null,
            Func<ShippingOrderOptions> initOptionsFunc = null)
        {
            //手工
            using (var quantumLockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(
                "ShippingOrderManualProcessing",
                shippingOrderId,
                null,
                FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes
                ))
            {
                quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                if (lineId != null)
                {
                    quantumLockProxy.Init(shippingOrderId, lineId, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    quantumLockProxy.Lock();
                }
                if (!string.IsNullOrEmpty(skuId))
                {
                    quantumLockProxy.Init(shippingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId);
                    quantumLockProxy.Lock();
                }

                var cacheManager = unity.Resolve<CacheManagerEx>();
                cacheManager.Set(new[] { "ShippingOrderManualProcessingDescr", shippingOrderId }, processDescr, quantumLockProxy.ExpireSecondTime);
                var concurrentMessage = GetConcurrencyMsg(shippingOrderId, cacheManager, "ShippingOrderProcessingDescr");

                using (var quantumLockProxy1 =
                    FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.
                    GetQuantumAtomicCacheManager<OrderOperationDesc>(
                        "ShippingOrderManualAtomicProcessing",
                        shippingOrderId
                    ))
                {
                    quantumLockProxy1.SetWhId(CommonMethod.GetWhGid(unity));
                    // The order's atomic counter is incremented inside this using scope, while the
                    // processor runs and commits.
                    quantumLockProxy1.Init(shippingOrderId); quantumLockProxy1.Increment();
                    // Manual options are applied before processFunc, so the caller's delegate runs
                    // against an initialized processor.
                    InitProcess(processor, InitManualOptions(initOptionsFunc));
                    processFunc();
                    AppServiceCommon.Commit(this, concurrentMessage);
                    AppServiceCommon.SendMessage(this.Unity);
                    UpdateWave(processor.Order);
                }
            }
        }
        public List<SyncResult> ShippedExecute(List<string> shippingOrderIds, bool isLockByOrder = false)
        {
            UnitOfWorkWrap.UsingNewTracking();
            var processResult = new List<SyncResult>();


            var crudRepository = Unity.Resolve<CrudRepositoryBase>();

            // One shipping processor instance is reused for every order; NewReInit resets it per
            // order inside the lock.
            var shippingProc = Unity.Resolve<ShippingProcessor>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            shippingProc.NewWholeShipped();

            var invalidStatus = new[]
            {
                CommonStatus.Cancelled,
                CommonStatus.Closed
            };

            var isPagingOrder = false;
            if (isLockByOrder)
            {
                // In lock-by-order mode each order's data is loaded only after its lock is taken,
                // through FillOrderDataFunc. Detached commits turn on above 50 orders.
                FillOrderDataFunc = shippingOrderId =>
                {
                    shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), new List<shipping_order_detail>(), new List<shipping_trade_partner>(), new List<shipping_transport>(), picks: new List<shipping_pick_detail>(), detailFilter: n => !(invalidStatus.Contains(n.ORDER_STATUS_SC)), pickFilter: n => n.PICKED_QTY > 0 && !(invalidStatus.Contains(n.ORDER_STATUS_SC)));
                };
                isPagingOrder = shippingOrderIds.Count > 50;
            }
            else
            {
                // Otherwise all orders are preloaded in one Fill, and nothing to ship throws.
                // Detached commits turn on above 50 orders or 200 details; for example, 10 orders
                // with 250 details gives true.
                var allShippingDetails = new List<shipping_order_detail>();
                shippingRelatedData.Fill(shippingOrderIds,
                    new List<shipping_order>(),
                    new List<shipping_process>(),
                    new List<shipping_process_list>(),
                    allShippingDetails,
                    new List<shipping_trade_partner>(),
                    new List<shipping_transport>(),
                    null,
                    null,
                    null,
                    new List<shipping_pick_detail>(),
                    null,
                    n => !(invalidStatus.Contains(n.ORDER_STATUS_SC)),
                    n => n.PICKED_QTY > 0 && !(invalidStatus.Contains(n.ORDER_STATUS_SC)));

                if (!allShippingDetails.Any())
                {
                    throw new BusinessException("没有需要处理的订单数据");
                }
                isPagingOrder = shippingOrderIds.Count > 50 || allShippingDetails.Count > 200;
            }

            var options = InitOptions();
            options.IsExecuteDetailTimestamp = false;
            options.ProhibitUpdateOrder = false;
            options.IsNoUsingSqlUpdatePick = true;
            InitProcess(shippingProc, options);
            //启用实体分离，确保订单数据出库后没有任何关联
            UnitOfWorkWrap.SetDetachedCommitted(isPagingOrder);
            shippingProc.BeforeUpdateOrderFunc = () =>
            {
            };

            var waveIds = new List<string>();
            foreach (var shippingOrderId in shippingOrderIds)
            {
                // Each order has its own prohibited-commit cycle. A failure records N for that
                // order only, and the lock wrapper is cleared in finally.
                UnitOfWorkWrap.ProhibitCommit();
                try
                {
                    // The single-order lock wrapper locks for ten minutes, records "自动发货" as the
                    // description and checks for manual use before running.
                    OrderProcessLockWrap(shippingOrderId, "自动发货", () =>
                    {
                        shippingProc.NewReInit(shippingOrderId);
                        if (isLockByOrder)
                        {
                            shippingProc.NewProcessData();
                        }
                        else
                        {
                            shippingProc.NewProcessData(shippingRelatedData.GetOrder(),
                                shippingRelatedData.GetOrderDetail(),
                                shippingRelatedData.GetPick(),
                                int.MaxValue,
                                shippingRelatedData.GetAllProcess()
                                );
                        }

                        // When this option is on and the processor's validation fails, the order
                        // is stopped with a reallocation exception.
                        if (options.IsEnableMaxAllocatePickStatus && shippingProc.IsMaxAllocatePickStatusProxyValidate())
                        {
                            ShippingOrderProcessException.ThrowReAllocateException(shippingOrderId);
                        }

                        // Only the lock-by-order path tracks the freshly loaded header and process
                        // rows here before the update.
                        if (isLockByOrder)
                        {
                            TrackingOrder(shippingRelatedData);
                        }

                        // A failed header update is turned into an exception, so the order is
                        // reported as N by the catch below.
                        if (!UpdateShippingOrder(shippingOrderId, shippingProc.GetTotalQty(), shippingProc))
                        {
                            throw new BusinessException("更新主单[" + shippingOrderId + "]失败");
                        }
                        // Waves are collected only when the processor reports one; all of them are
                        // refreshed after the loop, outside the order locks.
                        if (shippingProc.IsUpdateWaveId(out string waveId))
                        {
                            waveIds.Add(waveId);
                        }
                        processResult.Add(new SyncResult()
                        {
                            IS_OK = "Y",
                            DATA_ID = shippingOrderId,
                            DATA_LINE_ID = null,
                            ERROR_MSG = null,
                            ShippingOrderId = shippingOrderId
                        });
                    });
                }
                catch (Exception eq)
                {
                    processResult.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        ShippingOrderId = shippingOrderId,
                        ERROR_MSG = eq.Message
                    });
                    LogEx.LogInfo("发货出错");
                    LogEx.LogError(eq);
                }
                finally
                {
                    ResetOrderProcessLockWrap();
                }
            }
            UpdateWave(waveIds);
            return processResult;
        }
        protected void UpdateWave(string waveId)
        {
            // Turned off or empty input returns at once. Any exception, including one from the
            // no-wait wave lock, is logged and swallowed, so a failed wave refresh never fails the
            // caller.
            if (!_isUpdateWave || string.IsNullOrEmpty(waveId)) return;
            try
            {
                using (var quantumLockProxy = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager<WaveOperationDesc>("UpdateWave", waveId,
                    null,
                    FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait
                    ))
                {
                    quantumLockProxy.SetWhId(CommonMethod.GetWhGid(unity));
                    quantumLockProxy.Lock();
                    unity.Resolve<OutboundCommonMethod>().UpdateWaveStatus("", waveId, CommonMethod.GetWh(unity), unity, true);
                }
            }
            catch (Exception eq)
            {
                LogEx.LogError("更新波次[" + waveId + "]失败:" + Quantum.FrameWorkCore.JsonEx.JsonConvert.JsonSerializer(eq, false));
            }
        }

        public void CancelReview(string shippingOrderId, SerialOptions serialOptions)
        {
            // No lock is taken here. The review processor stages the cancel with auto-commit off,
            // and the single commit below saves it.
            var processor = unity.Resolve<ReviewProcessor>();
            processor.DisabledAutoCommit();
            processor.SetSerialInfos(null, serialOptions);
            processor.Cancel(shippingOrderId);


            AppServiceCommon.Commit(this);
        }
        /// <summary>
        /// Locks all orders first with a ten-minute expiry and records expiry after locking. It
        /// then runs preDataProcess and, per order, fills data, caches the description, checks for
        /// manual use and runs doProcess. currentLockManager is left set for IsLockExpired.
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
                // Under a platform database the warehouse id is read through a platform scope, for
                // both the order lock and the manual-use check.
                lockManager.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                foreach (string shippingOrderId in shippingOrderIds)
                {
                    lockManager.Init(shippingOrderId);
                    lockManager.Lock();
                }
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
                        // Without an argument the check uses its default lock condition, unlike
                        // the retry-once check in the batch helpers.
                        lockManager2.MakesureNoUsing();
                        doProcess(shippingOrderId);
                    }
                }
            }
        }
        /// <summary>
        /// Single-order variant: the order data is filled before RecordExpired, whereas the list
        /// version records expiry before any data is loaded.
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
            
                cacheManager.Set(new[] { "ShippingOrderProcessingDescr", shippingOrderId }, processDescr, lockManager.ExpireSecondTime);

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
        /// Flags each order after shipping, with its own commit per order. Only failures are added
        /// to the result, so an empty list means every order succeeded.
        /// </summary>
        public List<SyncResult> ShippingAfterFlag(List<string> shippingOrderIds, ShippingOrderOptions options = null)
        {
            List<SyncResult> results = new List<SyncResult>();
            var processor = unity.Resolve<ShippingProcessor>();
            processor.DisabledAutoCommit();
            if (options == null)
            {
                options = new ShippingOrderOptions()
                {
                    IsUpdateOrderNotBySql = true,
                    IsNotReloadDetail = true
                };
            }
            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
            string userssid = UserContext.GetUserSessionID();
            processor.SetOptions(options);
            foreach (string shippingOrderId in shippingOrderIds)
            {
                try
                {
                    unitOfWorkWrap.ProhibitCommit();
                    // The flag is staged with commit prohibited, then commit is re-enabled and
                    // saved. A failure resets the wrapper and the loop moves on to the next order.
                    processor.ExceuteAfterFlag(shippingOrderId);
                    unitOfWorkWrap.ResetCommit();
                    AppServiceCommon.Commit(this);
                    var shippingOrderEdit = WmsAutoMapper.Mapper.Map<shipping_order, ShippingOrderEditDTO>(processor.Order);
                    // User and session are captured before the loop and passed into the background
                    // event-log task.
                    ScopedTask.Run(taskUnity =>
                    {
                        SCM.WMS7.Service.Tools.MessageTool.SaveEventLog("WMS", C.R("WMS发货完成"), shippingOrderEdit.JsonSerializer(), user, userssid);
                    });
                }
                catch (Exception ex)
                {
                    unitOfWorkWrap.Reset();
                    results.Add(new SyncResult() { IS_OK = "N", DATA_ID = shippingOrderId, ERROR_MSG = ex.Message });
                }
            }
            try
            {
                var crudRepository = unity.Resolve<CrudRepositoryBase>();
                var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
                var whConfig = unity.Resolve<WHConfigQueryDTO>();
                // Waves are refreshed directly, not through UpdateWave. The _isUpdateWave flag and
                // the wave lock do not apply, and an exception reaches the caller after every
                // order was handled.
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
        public void StockupConfirm(string shippingOrderId, List<decimal> lineIds)
        {
            var stockupProcessor = unity.Resolve<StockupProcessor>();
            var allocationProc = unity.Resolve<AllocationProcessor>();
            var pickProc = unity.Resolve<PickProcessor>();

            // Locks the order and each given line under "Pick", retrying once, and holds them
            // until the commit returns.
            using (QuantumLockManagerProxy lockManager =
                  QuantumLockManagerProxy.GetQuantumLockManager("Pick", shippingOrderId, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(PlatformConfig.IsPlatformDB ? new PlatformScope(unity) : unity));
                foreach (var lineId in lineIds)
                {
                    lockManager.Init(shippingOrderId, lineId, QuantumLockManagerProxy.LockCondition.RetryOneTimes);
                    lockManager.Lock();
                }
                var relatedData = unity.Resolve<CacheShippingOrderRelatedData>();
                relatedData.Register(shippingOrderId);
                stockupProcessor.SetRelatedData(relatedData);
                allocationProc.SetRelatedData(relatedData);
                allocationProc.SkipStep = OrderOptionStep.Pick;
                allocationProc.IsUsedNewUpdateOrder = true;
                pickProc.SetRelatedData(relatedData);
                pickProc.SetOptions(new ShippingOrderOptions()
                {
                    IsNotReloadDetail = true,
                });
                pickProc.SkipStep = OrderOptionStep.Pick;
                pickProc.SetIsProcessIgnoreStatus(true);
                pickProc.IsUsedNewUpdateOrder = true;
                // Pick rows are generated from the order's stockups before the commit. Allocation
                // and pick then run inside the commit delegate, with pick consuming allocation's
                // PickDetails and the converted stockup rows.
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
    }
}
