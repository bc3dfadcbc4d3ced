/*
 * Runs the lifecycle operations of a value-added-service order: create, close, pick, putaway
 * confirmation, stockup, stockup confirmation with allocation and pick, and cancelling stockups
 * and picks. Each public method takes a lock from QuantumLockManagerProxy keyed by operation code
 * and order id, sets the warehouse id, and holds it for the whole call through a using block. The
 * work is done by an IVasOrderProcessService resolved from the container. Data providers and an
 * IVasOrderRelatedData cache feed it, and the cache is registered with the order id before any
 * detail is read. The "AsPossible" batch methods handle one item at a time, committing each
 * success and resetting the unit of work and cache on failure, and return one SyncResult per item.
 */
using AutoMapper;
using FunctionStatusProxyService;
using Panda.DynamicWebApi.Attributes;
using Quantum.Autofac;
using Quantum.Framework;
using Quantum.Framework.Core.StateContext;
using Quantum.Framework.Core.StateContext.Map;
using Quantum.Framework.WebUtilities;
using Quantum.FrameWorkCore.Dynamic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EnumerateType;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.LogicExpression;
using Quantum.FrameWorkCore.LogicExpression.QueryInfo;
using Quantum.FrameWorkCore.LogicExpression.ValueSystemImpl;
using Quantum.FrameWorkCore.Threads;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.Common;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.IService.Enum;
using SCM.Contract.WMS7.IService.Fee;
using SCM.Contract.WMS7.IService.Fee.Common;
using SCM.Library.Common.CacheData;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Fee;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Idempotent;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.VAS.VasOrder;
using SCM.WMS7.Service.VAS.VasOrder.GenerateProcess;
using SCM.WMS7.Service.VAS.VasOrder.Processor;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DefaultStockupGenerateShippingAllocateDetailProcess = SCM.WMS7.Servic.VAS.VasOrder.GenerateProcess.DefaultStockupGenerateShippingAllocateDetailProcess;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// 域模型V2.0---AppService
    /// </summary>
    public class VasAppService : AppServiceBase
    {
        /// <summary>
        /// Only forwards its arguments to the base; optional collaborators are supplied afterwards
        /// through the Set... methods below.
        /// </summary>
        public VasAppService(IWmsWorkContext unity, UnitOfWork<scmwmsContext> unitOfWork, 
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Optional; ManualStockup validates its InvDataProvide only when both it and that member
        /// are set, and both stockup methods pass it, null or not, to the data provider's
        /// SetProvides.
        /// </summary>
        private IVasOrderStockupDataProvides stockupProvides;
        public void SetStockupDataProvides(IVasOrderStockupDataProvides stockupProvides)
        {
            this.stockupProvides = stockupProvides;
        }

        private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;
        /// <summary>
        /// Uses the injected process when it also implements
        /// IStockupGenerateShippingAllocateDetailProcess; otherwise it resolves
        /// DefaultStockupGenerateShippingAllocateDetailProcess from the container on every read, so
        /// a plain allocate-detail process set through the setter is ignored here.
        /// </summary>
        private IStockupGenerateShippingAllocateDetailProcess StockupGenerateShippingAllocateDetailProcess
        {
            get
            {
                return generateShippingAllocateDetailProcess as IStockupGenerateShippingAllocateDetailProcess
                    ?? Unity.Resolve<DefaultStockupGenerateShippingAllocateDetailProcess>();
            }
        }
        /// <summary>
        /// The stored value is only read through StockupGenerateShippingAllocateDetailProcess,
        /// which AutoStockupConfirmAsPossible uses once per stockup guid.
        /// </summary>
        public void SetGenerateShippingPickDetailProcess(IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
        {
            this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;
        }

        private IShippingAllocateDetailGenerateStockupConfirmProcess generateStockupConfirmProcess;
        /// <summary>
        /// ManualStockupConfirm dereferences the stored process without a null check, so this
        /// setter has to run before that method.
        /// </summary>
        public void SetGenerateStockupConfirmDataProcess(IShippingAllocateDetailGenerateStockupConfirmProcess generateShippingAllocateDetailProcess)
        {
            this.generateStockupConfirmProcess = generateShippingAllocateDetailProcess;
        }

        /// <summary>
        /// Locked with no SKU and the RetryOneTimes condition; the order and its details are built
        /// inside one unit of work and committed together at the end.
        /// </summary>
        public string Create(VasOrderEditDTO order)
        {
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderCreate,
                   skuId: null, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();

                //创建阶段禁止提交
                UnitOfWorkWrap.ProhibitCommit();

                // The idempotent wrapper derives a key from the incoming DTO; when that key
                // already maps to an order id, the existing id is returned and nothing new is
                // created, with the lock released by the using block.
                var vasOrder = Unity.Resolve<IIdempotentFactory>().Create<vas_order>(order);
                var idempotentKey = vasOrder.GetIdempotentKey();
                var orderId = vasOrder.GetOrderId(idempotentKey);
                if (!string.IsNullOrEmpty(orderId))
                {
                    return orderId;
                }

                var cache = Unity.Resolve<IVasOrderRelatedData>();
                var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                
                // Unit-of-work caching is switched on only when the cache implements
                // IUnitWorkCache; any other cache is used as it is.
                if (cache is IUnitWorkCache)
                    (cache as IUnitWorkCache).EnableUnitWorkCache();

                //上下文处理后设值
                vasOrderProcess.SetProcessData(order.DETAILS);
                //订单
                vasOrderProcess.Create(order);
                //订单明细
                vasOrderProcess.CreateDetail();

                // Commit runs only after both Create and CreateDetail succeed, so an exception in
                // either leaves nothing committed.
                Commit();
                // The id comes from the Order that vasOrderProcess.Create filled in, not from the
                // DTO.
                return vasOrderProcess.Order.VAS_ORDER_ID;
            }
        }

        /// <summary>
        /// Init loads the order by id before Close; the lock is keyed on the same id, so two closes
        /// of one order are serialised by the lock manager.
        /// </summary>
        public void Close(string vasOrderId)
        {
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderClose,
                vasOrderId))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();

                //出库管理-正常出库/跨仓转出入库禁止调用提交逻辑 -- 由外层管理提交
                UnitOfWorkWrap.ProhibitCommit();

                var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                vasOrderProcess.Init(vasOrderId);
                vasOrderProcess.Close();

                Commit();
            }
        }

        /// <summary>
        /// Per-line pick results come back as SyncResults; the method neither throws nor returns on
        /// failed lines and only logs them.
        /// </summary>
        public void Pick(string id, List<string> pickIds)
        {
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasConfirmPick,
                id))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();

                List<SyncResult> resultList = Unity.Resolve<VasOrderService>().DetailComfirmPick(id, pickIds);
                // A line counts as failed only when IS_OK is exactly "N"; each failure is logged
                // as its line number and error message, joined with ";".
                if (resultList.Any(x => "N" == x.IS_OK))
                {
                    List<string> failMsg = resultList.Where(x => "N" == x.IS_OK).
                        Select(x => "行号" + x.DATA_LINE_ID + "," + x.ERROR_MSG).ToList();
                    LogEx.LogInfo("增值服务单" + id + "拣货失败:" + string.Join(";", failMsg));
                }
            }
        }

        /// <summary>
        /// The lock uses an AssemblyOrderOperationDesc code, and id is used only for the lock and
        /// the log text; the confirmation itself works from pickIds alone.
        /// </summary>
        public void ConfirmPutaway(string id, List<string> pickIds)
        {
            using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.AssemblyOrderOperationDesc.VasConfirmPutaway,
                id))
            {
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();

                // Failed lines are treated as in Pick: logged at info level with line number and
                // message, and not thrown.
                List<SyncResult> resultList = Unity.Resolve<VasOrderService>().DetailPutawayConfirm(pickIds);
                if (resultList.Any(x => "N" == x.IS_OK))
                {
                    List<string> failMsg = resultList.Where(x => "N" == x.IS_OK).
                        Select(x => "行号" + x.DATA_LINE_ID + "," + x.ERROR_MSG).ToList();
                    LogEx.LogInfo("增值服务单" + id + "上架失败:" + string.Join(";", failMsg));
                }
            }
        }

        /// <summary>
        /// 指定商品手工配货(FIFO)
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="skuId"></param>
        public void ManualStockup(string vasOrderId, string skuId, List<decimal> lineIds = null)
        {
            // Two nested locks with the same operation code: first on the whole order, then on the
            // order plus SKU, taken in that order and released in reverse by the using blocks.
            using (var whLock =
                FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockup, vasOrderId))
            {
                whLock.SetWhId(CommonMethod.GetWhGid(Unity));
                whLock.Lock();

                using (var quantumLockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager
                       (SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockup, vasOrderId, skuId: skuId))
                {
                    quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    quantumLockManager.Lock();

                    UnitOfWorkWrap.IsAutoFillData = false;

                    var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                    var cache = Unity.Resolve<IVasOrderRelatedData>();
                    var dataProvide = Unity.Resolve<IVasOrderStockupDataProvide>();

                    //注册校验
                    cache.Register(vasOrderId);

                    //做逻辑的时候，禁止提交  -- 由外部管理
                    UnitOfWorkWrap.ProhibitCommit();

                    if (stockupProvides?.InvDataProvide != null)
                    {
                        stockupProvides.InvDataProvide.Validate();
                    }

                    // Only the order lines for the given SKU are stocked up, as they stand after
                    // Register loaded the cache.
                    var detailDTOs = cache.GetDetails().Where(n => n.SKU_ID == skuId).ToList();

                    //指定行ID
                    if (!StringHelper.IsEmpty(lineIds))
                    {
                        detailDTOs = detailDTOs.Where(w => lineIds.Contains(w.LINE_ID)).ToList();
                    }

                    // Providers and the filtered lines go to the data provider before Init and
                    // Stockup run.
                    dataProvide.SetProvides(stockupProvides);
                    dataProvide.SetProcessData(detailDTOs);

                    vasOrderProcess.Init(vasOrderId);
                    vasOrderProcess.Stockup();

                    Commit();
                }
            }
        }

        /// <summary>
        /// 增值服务单不允许部分配货(先检查能配多少配多少)
        /// </summary>
        /// <param name="vasOrderId"></param>
        public List<SyncResult> AutoStockupAsPossible(string vasOrderId)
        {
            // NoWait lock on the order. Lines are stocked up one by one, so a failing line is
            // reported and the remaining lines still run.
            using (var whLock =
                   FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockup, vasOrderId, 
                   condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                whLock.SetWhId(CommonMethod.GetWhGid(Unity));
                whLock.Lock();

                UnitOfWorkWrap.IsAutoFillData = false;

                var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                var cache = Unity.Resolve<IVasOrderRelatedData>();
                var dataProvide = Unity.Resolve<IVasOrderStockupDataProvide>();

                cache.Register(vasOrderId);
                // Only lines still short are taken: VAS_QTY 10 with STOCKUP_QTY 4 is processed,
                // while 10 with 10 is skipped.
                var detailDTOs = cache.GetDetails().Where(n => n.VAS_QTY > n.STOCKUP_QTY).ToList();

                List<SyncResult> result = new List<SyncResult>();
                vasOrderProcess.Init(vasOrderId);
                vasOrderProcess.CheckExist();
                dataProvide.SetProvides(stockupProvides);

                // Throws a BusinessException when no line is short, so a fully stocked order
                // yields an exception rather than an empty result.
                CheckHasData(vasOrderId, detailDTOs.Select(n => n.LINE_ID).ToList());

                // Each iteration re-registers the cache, commits on success and records a "Y"
                // result with the line id; lines already committed stay committed if a later line
                // fails.
                foreach (var detailDTO in detailDTOs)
                {
                    //初始化数据 每次重新注册一次
                    cache.Register(vasOrderId);
                    try
                    {
                        //配货阶段禁止提交
                        UnitOfWorkWrap.ProhibitCommit();
                        dataProvide.SetProcessData(new List<vas_order_detail>() { detailDTO });

                        vasOrderProcess.Stockup();

                        Commit();
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = vasOrderId, DATA_LINE_ID = detailDTO.LINE_ID.ToString() });
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                        // Unit of work and cache are both reset so the next line starts without
                        // this line's pending changes.
                        UnitOfWorkWrap.Reset();
                        cache.Reset();
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = vasOrderId, DATA_LINE_ID = detailDTO.LINE_ID.ToString(), ERROR_MSG = ex.Message });
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// 增值服务单与配货确认单号
        /// </summary>
        /// <param name="vasOrderId"></param>
        public List<SyncResult> AutoStockupConfirmAsPossible(string vasOrderId, List<string> guids)
        {
            // NoWait lock on the order. For each stockup guid the stockup is confirmed, allocated
            // and picked, and committed per guid.
            using (var whLock =
                   FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockupConfirm, vasOrderId, 
                   condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                whLock.SetWhId(CommonMethod.GetWhGid(Unity));
                whLock.Lock();

                UnitOfWorkWrap.IsAutoFillData = false;

                var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                var cache = Unity.Resolve<IVasOrderRelatedData>();
                var dataProvideAllocate = Unity.Resolve<IVasOrderAllocateDataProvide>();
                var dataProvidePick = Unity.Resolve<IVasOrderPickDataProvide>();

                cache.Register(vasOrderId);
                vasOrderProcess.Init(vasOrderId);
                vasOrderProcess.CheckExist();

                //未指定时 全部
                if (StringHelper.IsEmpty(guids))
                {
                    // Without guids, every stockup whose STOCKUP_QTY exceeds PICKED_QTY is taken,
                    // e.g. 5 stocked with 2 picked qualifies, 5 with 5 does not.
                    guids = cache.GetStockups().Where(n => n.STOCKUP_QTY > n.PICKED_QTY).Select(n => n.GUID).ToList();
                }

                var result = new List<SyncResult>();

                // Throws a BusinessException when no guid remains.
                CheckHasData(vasOrderId, guids);
                foreach (var guid in guids)
                {
                    //初始化数据 注册实例 阻止复用
                    cache.Register(vasOrderId);
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();

                        //配货确认
                        var provideAgent = StockupGenerateShippingAllocateDetailProcess;
                        // The stockup row matching the guid is read from the freshly registered
                        // cache, and the allocation data is derived from it before StockupConfirm
                        // runs.
                        provideAgent.Init(cache.GetStockups().FirstOrDefault(n => n.GUID == guid));
                        // Init is called again before StockupConfirm, and only the guid is passed,
                        // because one stockup can be picked and confirmed several times.
                        var SPD = provideAgent.GetProcessData();
                        vasOrderProcess.Init(vasOrderId);
                        //存在多次拣多次确认情况 只能根据单号
                        vasOrderProcess.SetProcessData(new List<string> { guid });
                        vasOrderProcess.StockupConfirm();

                        dataProvideAllocate.SetProcessData(SPD);
                        var pick = vasOrderProcess.Allocate();
                        // When allocation yields no pick, the iteration's changes are dropped and
                        // no SyncResult is added, so the result list can be shorter than guids.
                        if (StringHelper.IsEmpty(pick))
                        {
                            UnitOfWorkWrap.Reset();
                            cache.Reset();
                            continue;
                        }

                        //拣货
                        dataProvidePick.SetProcessData(pick);
                        vasOrderProcess.Pick();

                        Commit();
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = vasOrderId });
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                        //回退工作单
                        UnitOfWorkWrap.Reset();
                        cache.Reset();
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = vasOrderId, ERROR_MSG = ex.Message });
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// NoWait lock with the same VasOrderStockup operation code that ManualStockup and
        /// AutoStockupAsPossible lock the order with. Each stockup guid is cancelled and committed
        /// on its own.
        /// </summary>
        public List<SyncResult> CancelStockupAsPossible(string vasOrderId, List<string> guids)
        {
            using (var whLock =
                   FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockup, vasOrderId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                whLock.SetWhId(CommonMethod.GetWhGid(Unity));
                whLock.Lock();

                UnitOfWorkWrap.IsAutoFillData = false;

                var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                var cache = Unity.Resolve<IVasOrderRelatedData>();
                var dataProvide = Unity.Resolve<IVasOrderCancelStockupDataProvide>();

                cache.Register(vasOrderId);
                vasOrderProcess.Init(vasOrderId);
                vasOrderProcess.CheckExist();

                if (StringHelper.IsEmpty(guids))
                {
                    // Without guids, only stockups with PICKED_QTY exactly zero are taken;
                    // anything partly picked is left alone.
                    guids = cache.GetStockups().Where(n => n.PICKED_QTY == decimal.Zero).Select(n => n.GUID).ToList();
                }

                CheckHasData(vasOrderId, guids);
                var result = new List<SyncResult>();
                foreach (var guid in guids)
                {
                    cache.Register(vasOrderId);
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();
                        // The data provider gets one guid per iteration, and Init reloads the
                        // order before CancelStockup.
                        dataProvide.SetProcessData(new List<string> { guid });

                        vasOrderProcess.Init(vasOrderId);
                        vasOrderProcess.CancelStockup();

                        Commit();
                        result.Add(new SyncResult() { IS_OK = "Y", DATA_ID = vasOrderId });
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                        //回退工作单
                        UnitOfWorkWrap.Reset();
                        cache.Reset();
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = vasOrderId, ERROR_MSG = ex.Message });
                    }
                }

                return result;
            }
        }


        /// <summary>
        /// NoWait lock. Each pick guid is cancelled on its own and, when the order has stockups,
        /// the matching stockup confirmations are cancelled too.
        /// </summary>
        public List<SyncResult> CancelPickAsPossible(string id, List<string> pickIds = null)
        {
            // Declared outside the lock so it is returned after the lock is released.
            var result = new List<SyncResult>();
            using (var whLock =
                   FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderCancelPick, id, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
            {
                whLock.SetWhId(CommonMethod.GetWhGid(Unity));
                whLock.Lock();

                var cache = Unity.Resolve<IVasOrderRelatedData>();
                cache.Register(id);

                var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                var dataProvide = Unity.Resolve<IVasOrderCancelPickDataProvide>();

                cache.Register(id);

                vasOrderProcess.Init(id);
                vasOrderProcess.CheckExist();

                if (StringHelper.IsEmpty(pickIds))
                {
                    // Without pickIds, every pick with a picked quantity is taken. The list is
                    // de-duplicated, so a pick guid that spans several rows appears once.
                    pickIds = cache.GetPickDetails().Where(n => n.PICKED_QTY > 0).Select(n => n.VAS_PICK_GUID).Distinct().ToList();
                }
                
                var order = cache.GetOrder();
                // Computed once before the loop: true only when STOCKUP_STATUS_SC is Stockup or
                // PartStockup; a null or any other status skips the stockup-confirmation cancel
                // for every pick.
                var hasStockup = order.STOCKUP_STATUS_SC != null && order.STOCKUP_STATUS_SC.Value.IsIn(SCM.WMS7.DTO.Enum.OrderStockupStatus.Stockup, SCM.WMS7.DTO.Enum.OrderStockupStatus.PartStockup);

                //指定
                CheckHasData(id, pickIds);
                // The cache is registered only before the loop, not again for each pick.
                foreach (var pickId in pickIds)
                {
                    try
                    {
                        UnitOfWorkWrap.ProhibitCommit();

                        // Maps every detail row of this pick guid to its picked quantity, with
                        // null read as 0; e.g. two rows picked 2 and null give {row1: 2, row2: 0}.
                        var pickProcessData = cache.GetPickDetails().Where(w => w.VAS_PICK_GUID == pickId).ToDictionary(t => t, v => v.PICKED_QTY.GetValueOrDefault());
                        dataProvide.SetProcessData(pickProcessData);

                        vasOrderProcess.CancelPick();

                        // The stockup guids are taken from the same pick rows, so only
                        // confirmations linked to this pick are cancelled.
                        if (hasStockup)
                        {
                            vasOrderProcess.SetProcessData(pickProcessData.Select(s => s.Key.STOCKUP_GUID).ToList());
                            vasOrderProcess.CancelStockupConfirm();
                        }

                        Commit();
                        // Success entries carry only IS_OK, without DATA_ID.
                        result.Add(new SyncResult() { IS_OK = "Y" });
                    }
                    catch (Exception ex)
                    {
                        ex.LogError();
                        //回退工作单
                        UnitOfWorkWrap.Reset();
                        cache.Reset();
                        result.Add(new SyncResult() { IS_OK = "N", DATA_ID = id, ERROR_MSG = ex.Message });
                        continue;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// 指定商品配货确认（生成分配拣货单）
        /// </summary>
        /// <param name="vasOrderId"></param>
        /// <param name="skuId">不指定==>按照当前商品的总配货数量配货确认</param>
        public void ManualStockupConfirm(string vasOrderId, string skuId = null)
        {
            // The order lock retries up to three times, while the SKU lock below uses NoWait.
            using (var whLock =
                   FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockupConfirm, vasOrderId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
            {
                whLock.SetWhId(CommonMethod.GetWhGid(Unity));
                whLock.Lock();

                // The SKU lock object is always created and disposed, but Lock is called only for
                // a non-blank skuId, so without a SKU the whole order is confirmed under the order
                // lock alone.
                using (var skuLock =
            FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(SCM.WMS7.DTO.Enum.VasOperationDesc.VasOrderStockupConfirm, vasOrderId, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId))
                {
                    if (!string.IsNullOrWhiteSpace(skuId))
                    {
                        skuLock.SetWhId(CommonMethod.GetWhGid(Unity));
                        skuLock.Lock();
                    }

                    UnitOfWorkWrap.IsAutoFillData = false;

                    var vasOrderProcess = Unity.Resolve<IVasOrderProcessService>();
                    var cache = Unity.Resolve<IVasOrderRelatedData>();
                    var dataProvideAllocate = Unity.Resolve<IVasOrderAllocateDataProvide>();
                    var dataProvidePick = Unity.Resolve<IVasOrderPickDataProvide>();

                    //注册校验
                    cache.Register(vasOrderId);

                    //处理初始化
                    vasOrderProcess.Init(vasOrderId);
                    vasOrderProcess.CheckExist();

                    // Both the confirmation data and the pick details for allocation come from the
                    // injected generateStockupConfirmProcess, not from the cache.
                    var processData = generateStockupConfirmProcess.GetProcessData();
                    var pickdetails = generateStockupConfirmProcess.ToSPD();

                    // The keys of processData are the items checked; an empty map throws a
                    // BusinessException before anything is changed.
                    CheckHasData(vasOrderId, processData.Keys.ToList());

                    //做逻辑的时候，禁止提交  -- 由外部管理
                    UnitOfWorkWrap.ProhibitCommit();

                    //配货确认
                    vasOrderProcess.Init(vasOrderId);
                    vasOrderProcess.SetProcessData(processData);
                    vasOrderProcess.StockupConfirm();

                    dataProvideAllocate.SetProcessData(pickdetails);
                    var pick = vasOrderProcess.Allocate();
                    // When allocation yields no pick the method returns before Commit, leaving the
                    // locks to be released by the using blocks.
                    if (StringHelper.IsEmpty(pick)) return;

                    //拣货
                    dataProvidePick.SetProcessData(pick);
                    vasOrderProcess.Pick();

                    Commit();
                }
            }
        }

        /// <summary>
        /// Called by the batch and confirm methods before their work starts; a count of zero throws
        /// a BusinessException whose message is formatted with the given id, so an empty workload
        /// is reported as an error.
        /// </summary>
        private void CheckHasData(string assemblyId, IList processDataIds)
        {
            if (processDataIds.Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有需要处理的数据".R(), "ASSEMBLY_ID".R(), assemblyId));
            }
        }
    }
}
