/*
 * Entry points for disassembly orders: creating and closing orders, stockup, stockup confirm with
 * allocation and picking, putaway, and the matching cancellations. Each public method takes a
 * warehouse-scoped lock keyed by operation and order id, resolves the processor, cache and data
 * providers, calls ProhibitCommit to hold back saving, runs processor steps in a fixed order, and
 * then calls Commit. The batch methods handle one row per iteration. A failing row is logged, the
 * unit of work and cache are reset, and an "N" SyncResult is recorded, while rows already
 * committed stay committed. The setters store strategy objects on the instance, and later stockup
 * calls on that instance read them.
 */
using FunctionStatusProxyService;
using SCM.WMS7.Service;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Other.InventoryOperation;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Idempotent;
using SCM.WMS7.Service.Common.Processor.AssemblyProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.VAS.DisassemblyOrder;
using SCM.WMS7.Service.VAS.DisassemblyOrder.GenerateProcess;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using WorkContextDestination;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    /// <summary>
    /// Holds three pluggable strategies set through setters. They are per-instance state, so a
    /// setter affects every later call on the same service object.
    /// </summary>
    public class DisassemblyAppService : AppServiceBase
    {

        /// <summary>
        /// Passed to the stockup data provide by ManualStockup and AutoStockupAsPossible even when
        /// it is null; only ManualStockup validates its inventory provider, and only when one is
        /// present.
        /// </summary>
        private IDisassemblyStockupDataProvides stockupProvides;

        /// <summary>
        ///     获取分配策略
        /// </summary>
        /// <inheritdoc />
        private IStockupGenerateShippingAllocateDetailProcess StockupGenerateShippingAllocateDetailProcess =>
            generateShippingAllocateDetailProcess as IStockupGenerateShippingAllocateDetailProcess ??
            Resolve<DefaultStockupGenerateShippingAllocateDetailProcess>();

        /// <summary>设置备货分配处理数据
        /// </summary>
        public void SetGenerateStockupConfirmDataProcess(IShippingAllocateDetailGenerateStockupConfirmProcess generateShippingAllocateDetailProcess)
        {
            // Despite the parameter name, this stores the stock-up confirm process, which
            // ManualStockupConfirm reads for both its confirm map and its allocation data.
            generateStockupConfirmProcess = generateShippingAllocateDetailProcess;
        }

        /// <summary>
        /// Read only through StockupGenerateShippingAllocateDetailProcess; it takes effect only if
        /// the object also implements the stockup interface, otherwise the default process is
        /// resolved.
        /// </summary>
        private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;
        /// <summary>
        /// ManualStockupConfirm has no fallback for this field, so it must be set before that
        /// method is called.
        /// </summary>
        private IShippingAllocateDetailGenerateStockupConfirmProcess generateStockupConfirmProcess;

        /// <summary>设置分配策略
        /// </summary>
        /// <inheritdoc />
        public void SetGenerateShippingPickDetailProcess(
            IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
            => this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;


        /// <summary>设置上架库存服务
        /// </summary>
        /// <inheritdoc />
        public void SetStockupDataProvides(IDisassemblyStockupDataProvides stockupProvides) =>
            this.stockupProvides = stockupProvides;

        public DisassemblyAppService(IWmsWorkContext unity, UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitOfWork,
            UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork,
            unitOfWorkWrap)
        {
        }

        /// <summary>
        /// Adds the order without BOM rows, stamps each BOM DTO with the new order's id and owner,
        /// and batch-saves them. It commits only when no row reports IS_OK "N"; otherwise it throws
        /// with the joined messages, for example "A,B" for two failing rows.
        /// </summary>
        public void Create(DisassemblyOrderEditDTO order, List<DisassemblyBomDetailEditDTO> disassemblyBomDetailDtoList)
        {
            var service = Resolve<DisassemblyService>();
            UnitOfWorkWrap.ProhibitCommit();
            // IsSaveBomDetail is false because the BOM rows are saved separately below, once they
            // carry the new order id.
            var disassemblyId = service.AddDisassemblyOrder2(order, new AssemblyOrderParameter
                {IsSaveBomDetail = false});
            disassemblyBomDetailDtoList.ForEach(f =>
            {
                // The owner is read from service.Order after the order has been added, so each BOM
                // row matches its parent.
                f.OWNER_ID = service.Order.OWNER_ID;
                f.DISASSEMBLY_ID = disassemblyId;
            });
            // Holds back the service's own commit so the BOM save is committed together with the
            // order by the single Commit below.
            service.ProhibitCommit();
            var errMsg = service.BatchSaveDisassemblyBomDetail(disassemblyBomDetailDtoList).Where(w => w.IS_OK == "N")
                .Select(s => s.ERROR_MSG).ToList();
            if (!errMsg.IsEmpty())
                throw new BusinessException(string.Join(",", errMsg));
            Commit();
            return;
        }

        /// <summary>
        /// Failures are only logged and are not thrown, so the caller gets no signal that a line
        /// failed; each logged entry reads like "行号:3,&lt;message&gt;".
        /// </summary>
        public void Pick(string id, List<string> pickIds)
        {
            // The warehouse id is set before Lock, and the using declaration releases the lock
            // when the method returns.
            using var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("DisassemblyConfirmPick", id);
            lockManager.SetWhId(this.GetWhGid());
            lockManager.Lock();

            var result = Resolve<DisassemblyService>().ExecuteDisassemblyPick(pickIds);
            if (result.Any(x => x.IS_OK == "N"))
            {
                var errMsg = result.Where(x => x.IS_OK == "N").Select(x => $"行号:{x.DATA_LINE_ID},{x.ERROR_MSG}")
                    .ToList();
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"拆装单{id}拣货失败:{String.Join(";", errMsg)}");
            }
            return;
        }

        /// <summary>
        /// DisassemblyPutaway signals failure with a non-empty string; that string is logged and
        /// not raised.
        /// </summary>
        public void ConfirmPutaway(string id, List<string> pickIds)
        {
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager($"DisassemblyConfirmPutaway", id);
            lockManager.SetWhId(this.GetWhGid());
            lockManager.Lock();

            var result = Resolve<DisassemblyService>().DisassemblyPutaway(pickIds);
            if (!String.IsNullOrEmpty(result))
            {
                Quantum.FrameWorkCore.Log.LogEx.LogInfo($"拆装单{id}上架失败:{result}");
            }
            return;
        }

        /// <summary>
        /// 创建拆装单
        /// </summary>
        /// <returns>拆装单ID</returns>
        public string Create(DisassemblyOrderEditDTO order)
        {
            // The key carries no order id because the order does not exist yet, so concurrent
            // creates in one warehouse wait on the same lock.
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.Create);
            lockManager.Lock(whId: this.GetWhGid());

            //拆装单主表
            UnitOfWorkWrap.ProhibitCommit();
            
            //幂等处理
            IIdempotent idempotent =
                this.Resolve<IIdempotentFactory>().Create<disassembly_order>(order);
            // The key is derived from the incoming order. If it already maps to an order id, that
            // id is returned and nothing is created, so a repeated submit gives back the first
            // order's id.
            var key = idempotent.GetIdempotentKey();

            string orderId = idempotent.GetOrderId(key);
            if (!string.IsNullOrEmpty(orderId))
                return orderId;

            //业务处理
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            var processor = this.Resolve<IDisassemblyOrderProcessService>();

            // The unit-of-work cache is enabled only when the resolved cache implements
            // IUnitWorkCache.
            if (cache is IUnitWorkCache unitWorkCache)
                unitWorkCache.EnableUnitWorkCache();
            // Details must be handed over before Create, and CreateBomDetail runs after Create,
            // which sets processor.Order.
            processor.SetProcessData(order.DETAILS);

            processor.Create(order);

            //拆装单明细表
            processor.CreateBomDetail();

            Commit();
            // The returned id comes from the processor's order after the header and BOM rows are
            // committed together.
            return processor.Order.DISASSEMBLY_ID;
        }

        public void Close(string disassemblyId)
        {
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.Close, disassemblyId);
            lockManager.Lock(whId: this.GetWhGid());

            //数据
            UnitOfWorkWrap.ProhibitCommit();
            
            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            // Init loads the order by id, which Close then acts on.
            processor.Init(disassemblyId: disassemblyId);
            processor.Close();
            Commit();
        }

        #region 规格作业

        /// <summary>
        /// Takes the order-level Stockup lock first and then a per-SKU lock, both before any work.
        /// AutoStockupAsPossible and CancelStockupAsPossible use the same order-level key, so all
        /// three exclude one another per order.
        /// </summary>
        public void ManualStockup(string disassemblyId, string skuId)
        {
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.Stockup,
                    disassemblyId);
            lockManager.Lock(whId: this.GetWhGid());
            using var lockManagerSku = QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.Stockup,
                disassemblyId, skuId: skuId);
            lockManagerSku.SetWhId(this.GetWhGid());
            lockManagerSku.Lock();

            UnitOfWorkWrap.IsAutoFillData = false;
            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            var provide = this.Resolve<IDisassemblyStockupDataProvide>();
            // The order id is registered in the cache before the processor is initialised and run.
            cache.Register(disassemblyId);
            {
                UnitOfWorkWrap.ProhibitCommit();
                // Validation runs only when an inventory provider was injected; a null
                // stockupProvides is still passed on to SetProvides.
                if (this.stockupProvides?.InvDataProvide != null)
                    this.stockupProvides.InvDataProvide.Validate();
                provide.SetProvides(this.stockupProvides);
                processor.Init(disassemblyId);
                processor.Stockup();
            }
            Commit();
        }

        /// <summary>
        /// 自动备货
        /// </summary>
        /// <param name="disassemblyId"></param>
        public void AutoStockupAsPossible(string disassemblyId)
        {
            // Uses only the order-level Stockup lock, so it waits for a running ManualStockup or
            // CancelStockupAsPossible on the same order.
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.Stockup,
                    disassemblyId);
            lockManager.Lock(whId: this.GetWhGid());
            UnitOfWorkWrap.IsAutoFillData = false;
            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            var provide = this.Resolve<IDisassemblyStockupDataProvide>();
            cache.Register(disassemblyId);
            
            //干预数据提供
            processor.Init(disassemblyId);
            provide.SetProvides(this.stockupProvides);
            // Registers the order a second time after Init and SetProvides, immediately before
            // stockup runs.
            cache.Register(disassemblyId);
            {
                UnitOfWorkWrap.ProhibitCommit();
                processor.Stockup();
            }
            Commit();
        }

        /// <summary>
        /// 批量备货确认
        /// </summary>
        public List<SyncResult> AutoStockupConfirmAsPossible(string disassemblyId, List<string> guids)
        {
            // Confirms, allocates and picks each stockup row in its own commit, so a failure on
            // one guid leaves earlier guids committed.
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.StockupConfirm,
                    disassemblyId);
            lockManager.Lock(whId: this.GetWhGid());
            UnitOfWorkWrap.IsAutoFillData = false;
            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            var stockupProvide = this.Resolve<IDisassemblyStockupConfirmDataProvide>();
            var allocateProvide = this.Resolve<IDisassemblyAllocateDataProvide>();
            var pickProvide = this.Resolve<IDisassemblyPickDataProvide>();
            var assembleDataProvide = this.Resolve<IAssembleDataProvide>();

            cache.Register(disassemblyId);
            processor.Init(disassemblyId);
            // The order's existence is checked before any default guids are derived from the
            // cache.
            processor.CheckExist();

            // With no guids given, every stockup row not yet fully picked is used; for example,
            // stockup 10 with picked 4 is included, while 10 with 10 is skipped.
            if (guids.IsEmpty())
                guids = cache.GetStockups().Where(n => n.STOCKUP_QTY > n.PICKED_QTY).Select(n => n.GUID).ToList();

            var results = new List<SyncResult>();

            // Throws a BusinessException before the loop when no rows remain to process.
            CheckHasData(disassemblyId, guids);

            foreach (var guid in guids)
            {
                // Registered again on every pass because a failed pass resets the cache.
                cache.Register(disassemblyId);
                try
                {
                    
                    UnitOfWorkWrap.ProhibitCommit();

                    // One guid at a time, so each commit or reset covers exactly one stockup row.
                    stockupProvide.SetProcessData(new List<string> {guid});


                    // The property is evaluated on each pass, falling back to the default process
                    // when no stockup-capable process was injected.
                    var stockupProcess = StockupGenerateShippingAllocateDetailProcess;
                    stockupProcess.Init(
                        cache.GetStockups().FirstOrDefault(n => n.GUID == guid));
                    var SPDQ = stockupProcess.GetProcessData();
                    //缓存中Order会被覆盖
                    processor.Init(disassemblyId);
                    //备货确认
                    processor.StockupConfirm();

                    //分配
                    allocateProvide.SetProcessData(SPDQ);
                    // Allocation consumes the data produced from this stockup row and returns the
                    // pick details to execute.
                    var pickDetails = processor.Allocate();
                    // With nothing allocated, this row's confirm changes are discarded and no
                    // result is added, so the results list can be shorter than guids.
                    if (pickDetails.IsEmpty())
                    {
                        UnitOfWorkWrap.Reset();
                        cache.Reset();
                        continue;
                    }

                    //拣货
                    pickProvide.SetProcessData(pickDetails);
                    processor.Pick();
                    Commit();
                    // DATA_ID holds the order id rather than the guid.
                    results.Add(new SyncResult {IS_OK = "Y", DATA_ID = disassemblyId});
                }
                catch (Exception e)
                {
                    // The exception is recorded as an "N" result, and the loop continues with the
                    // next guid.
                    LogEx.LogError(e);
                    
                    UnitOfWorkWrap.Reset();
                    cache.Reset();
                    
                    results.Add(new SyncResult {IS_OK = "N", DATA_ID = disassemblyId, ERROR_MSG = e.Message});
                }
            }

            return results;
        }

        /// <summary>
        /// 批量备货取消
        /// </summary>
        public List<SyncResult> CancelStockupAsPossible(string disassemblyId, List<string> guids)
        {
            // Shares the order-level Stockup lock key with the stockup methods.
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.Stockup,
                    disassemblyId);
            lockManager.Lock(whId: this.GetWhGid());
            UnitOfWorkWrap.IsAutoFillData = false;
            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            var provide = this.Resolve<IDisassemblyCancelStockupDataProvide>();
            var allocateProvide = this.Resolve<IDisassemblyAllocateDataProvide>();
            var pickProvide = this.Resolve<IDisassemblyPickDataProvide>();

            cache.Register(disassemblyId);
            processor.Init(disassemblyId);
            processor.CheckExist();

            // With no guids given, only stockup rows with PICKED_QTY equal to 0 are cancelled; a
            // row with 2 picked is left alone.
            if (guids.IsEmpty())
                guids = cache.GetStockups().Where(n => n.PICKED_QTY == 0).Select(n => n.GUID).ToList();

            CheckHasData(disassemblyId, guids);

            var results = new List<SyncResult>();
            foreach (var guid in guids)
            {
                cache.Register(disassemblyId);
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    provide.SetProcessData(new List<string> {guid});
                    // The processor is re-initialised for each guid so every pass starts from
                    // freshly loaded order data.
                    processor.Init(disassemblyId);
                    processor.CancelStockup();
                    Commit();
                    results.Add(new SyncResult {IS_OK = "Y", DATA_ID = disassemblyId});
                }
                catch (Exception e)
                {
                    LogEx.LogError(e);

                    UnitOfWorkWrap.Reset();
                    cache.Reset();

                    results.Add(new SyncResult {IS_OK = "N", DATA_ID = disassemblyId, ERROR_MSG = e.Message});
                }
            }

            return results;
        }

        /// <summary>
        /// 批量拣货取消
        /// </summary>
        /// <param name="id"></param>
        /// <param name="pickIds"></param>
        /// <returns></returns>
        public List<SyncResult> CancelPickAsPossible(string id, List<string> pickIds = null)
        {
            // Cancels picks one pick id at a time, each in its own commit. When the order is
            // stocked up, it also reverses the stockup confirm of the affected stockup rows.
            var results = new List<SyncResult>();
            using var lockManager =
                QuantumLockManagerProxy.GetQuantumLockManager(DisassemblyOrderOperationDesc.CancelPick, id);
            lockManager.Lock(whId: this.GetWhGid());

            //数据
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            cache.Register(id);

            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            var pickProvide = this.Resolve<IDisassemblyCancelPickDataProvide>();
            var stockupProvide = this.Resolve<IDisassemblyStockupConfirmDataProvide>();

            // The order is registered a second time, immediately before Init.
            cache.Register(id);
            processor.Init(id);
            processor.CheckExist();

            // With no ids given, every pick detail with PICKED_QTY above 0 is cancelled.
            if (pickIds.IsEmpty())
                pickIds = cache.GetPickDetails().Where(n => n.PICKED_QTY > 0).Select(n => n.DISASSEMBLY_PICK_ID)
                    .ToList();

            //工单状态
            var order = cache.GetOrder();
            // Evaluated once from the order status before the loop. It is true only for Stockup or
            // PartStockup and is not refreshed after each cancelled pick.
            var isCancelStockupConfirm = order.STOCKUP_STATUS_SC.HasValue &&
                                         order.STOCKUP_STATUS_SC.Value
                                             .IsIn(OrderStockupStatus.Stockup, OrderStockupStatus.PartStockup);

            CheckHasData(id, pickIds);

            foreach (var pickId in pickIds)
            {
                try
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Maps each matching pick detail to its picked quantity, with a null quantity
                    // counted as 0.
                    var valuePairs = cache.GetPickDetails().Where(w => w.DISASSEMBLY_PICK_ID == pickId).ToDictionary(
                        t => t, v => v.PICKED_QTY ?? 0);

                    pickProvide.SetProcessData(valuePairs);

                    processor.CancelPick();

                    if (isCancelStockupConfirm)
                    {
                        // The stockup guids come from the same pick rows, so only the stockup
                        // confirms behind the cancelled picks are reversed.
                        stockupProvide.SetProcessData(valuePairs.Select(s => s.Key.STOCKUP_GUID).ToList());
                        processor.CancelStockupConfirm();
                    }

                    Commit();

                    // A success result carries no DATA_ID, while a failure carries the order id.
                    results.Add(new SyncResult {IS_OK = "Y"});
                }
                catch (Exception e)
                {
                    LogEx.LogError(e);
                    UnitOfWorkWrap.Reset();
                    cache.Reset();
                    results.Add(new SyncResult {IS_OK = "N", DATA_ID = id, ERROR_MSG = e.Message});
                }
            }

            return results;
        }

        /// <summary>
        /// 手工备货确认
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        public void ManualStockupConfirm(string orderId, string skuId)
        {
            // This lock uses the VAS stockup-confirm key with a retry-three-times condition. The
            // per-SKU lock object is always created but is locked only when skuId is not blank.
            using var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(VasOperationDesc.VasOrderStockupConfirm,
                orderId, lockCondition: QuantumLockManagerProxy.LockCondition.RetyThreeTimes);
            lockManager.Lock(whId: this.GetWhGid());

            using var lockManagerSku = QuantumLockManagerProxy.GetQuantumLockManager(VasOperationDesc.VasOrderStockupConfirm,
                orderId, skuId: skuId);
            if (!string.IsNullOrWhiteSpace(skuId))
            {
                lockManagerSku.SetWhId(this.GetWhGid());
                lockManagerSku.Lock();
            }

            UnitOfWorkWrap.IsAutoFillData = false;

            //业务处理
            var processor = this.Resolve<IDisassemblyOrderProcessService>();
            var cache = this.Resolve<IDisassemblyOrderRelatedData>();
            var allocateProvide = this.Resolve<IDisassemblyAllocateDataProvide>();
            var pickProvide = this.Resolve<IDisassemblyPickDataProvide>();
            cache.Register(orderId);


            processor.Init(orderId);
            processor.CheckExist();

            //生成发货分配数据
            var map = this.generateStockupConfirmProcess.GetProcessData();
            // The map's keys are the ids checked below, and SPD is the allocation input derived
            // from the same injected process.
            var SPD = this.generateStockupConfirmProcess.ToSPD();


            CheckHasData(orderId, map.Keys.ToList());
            {
                UnitOfWorkWrap.ProhibitCommit();
                // The order is initialised again after ProhibitCommit, before the confirm data is
                // set.
                processor.Init(orderId);

                //备货确认
                processor.SetProcessData(map);
                processor.StockupConfirm();

                //分配
                allocateProvide.SetProcessData(SPD);
                // If allocation yields no pick details, the method returns before Commit, so the
                // stockup confirm is not committed here.
                var pickDetails = processor.Allocate();

                //拣货
                if (pickDetails.IsEmpty())
                    return;

                pickProvide.SetProcessData(pickDetails);
                processor.Pick();
                Commit();
            }
        }

        #endregion

        /// <summary>
        /// Throws a BusinessException naming the order when the id list is empty; it takes IList so
        /// any list of ids can be passed.
        /// </summary>
        private void CheckHasData(string disassemblyId, IList processDataIds)
        {
            if (processDataIds.Count == 0)
                throw new BusinessException(
                    string.Format("{0}[{1}]没有需要处理的数据".R(), "DISASSEMBLY_ID".R(), disassemblyId));
        }
    }
}
