/*
 * Runs the pick steps of shipping orders: automatic picking line by line as far as possible,
 * several manual pick overloads, cancel pick, allocate-then-pick and a multi-order pick of one SKU
 * with serial numbers. Callers set the strategy objects through the Set methods first. Those
 * objects supply the pick lines and quantities, run a pre-step, or add work after picking, and
 * they stay on the instance for later calls. Most entry points take the distributed "Pick" lock
 * and call UnitOfWorkWrap.ProhibitCommit. They load order data into CacheShippingOrderRelatedData
 * with Fill and Register, then configure the PickProcessor with InitProcess, SetProcessData and
 * Exceute. Serial-managed SKUs also take a "SerialShipped" lock and run SerialServiceNew. Each
 * ends with one AppServiceCommon.Commit and then UpdateWave.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Panda.DynamicWebApi;
using Panda.DynamicWebApi.Attributes;
using Quantum.Framework;
using Quantum.Framework.DistributedLock;
using Quantum.Framework.File;
using Quantum.Framework.Interface;
using Quantum.Framework.Print.ExpressSheet;
using Quantum.Framework.WorkContext;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.Contract.RoleManage.IService.Role;
using SCM.Contract.Service;
using SCM.Contract.WMS7.IService.Files;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService.MallOSApi;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Detail;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.Common.Processor.Warehouse;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Context;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Transactions;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class PickAppService : ShippingOrderAppService
    {
        /// <summary>
        /// Resolves the repository and the PickProcessor from the work context once, when the
        /// service is built; the base class receives the context and both units of work.
        /// </summary>
        public PickAppService(IWmsWorkContext unity, Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext> unitOfWork, SCM.WMS7.Service.Common.EFEx.UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Only the single-order ManualPick uses it, to query the SKU's open allocated picks
            // when no generate process was set.
            this._repo = unity.Resolve<CrudRepositoryBase>();
            // Stored so that Processor returns this instance; AutoPickAsPossible and the other
            // methods that resolve PickProcessor directly do not use it.
            this.processor = unity.Resolve<PickProcessor>();
        }

        /// <summary>
        /// Generic repository queried with an expression filter, then materialised with ToList.
        /// </summary>
        private CrudRepositoryBase _repo;
        private ICustomizeCanCelPickProcess customizeCanCelPickProcess;
        /// <summary>
        /// Source of the pick-detail-to-quantity map. ManualPick(list) and CancelPickToNew call
        /// GetProcessData on it without a null check, so it must be set before those calls; the
        /// single-order ManualPick falls back to a default source when it is null.
        /// </summary>
        private IGenerateShippingPickDetailProcess generateProcess;
        /// <summary>
        /// Optional follow-up step: where set, it receives Data, the processor's SplitPickedIds and
        /// the pick details to execute on, before the commit.
        /// </summary>
        private IPickAdditionProcess additionalProcess;
        /// <summary>
        /// Optional command run after the locks are taken and before the pick processor runs; every
        /// method that reads it skips it when null.
        /// </summary>
        private ICommandProcessor preProcess;


        private bool? isSplitPickDetail;
        /// <summary>
        /// Per-order pick source that MuliOrderManualPick calls once for each order id; that method
        /// calls it without a null check.
        /// </summary>
        private IGenerateShippingPickDetailByOrder generateProcessByOrder;
        /// <summary>
        /// Backing field of Processor; the constructor sets it.
        /// </summary>
        private PickProcessor processor;
        /// <summary>The pick processor of a call: processor when set, else resolved from the container.</summary>
        private PickProcessor Processor => processor ?? Unity.Resolve<PickProcessor>();

        /// <summary>
        /// The setters only store their argument. The value stays on this instance for every later
        /// call until it is replaced, so one configured service applies the same strategies to each
        /// operation it runs.
        /// </summary>
        public void SetPreProcess(ICommandProcessor preProcess)
        {
            this.preProcess = preProcess;
        }

        /// <summary>
        /// This overload and the next share a name but take different interfaces; this one feeds
        /// generateProcess, which the overloads that take a single order or an order list read.
        /// </summary>
        public void SetGenerateProcess(IGenerateShippingPickDetailProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }

        /// <summary>
        /// Feeds generateProcessByOrder, the per-order source read only by MuliOrderManualPick.
        /// </summary>
        public void SetGenerateProcess(IGenerateShippingPickDetailByOrder generateProcessByOrder)
        {
            this.generateProcessByOrder = generateProcessByOrder;
        }

        public void SetAdditionalProcess(IPickAdditionProcess additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetCustomizeCanCelPickProcess(ICustomizeCanCelPickProcess customizeCanCelPickProcess)
        {
            this.customizeCanCelPickProcess = customizeCanCelPickProcess;
        }

        /// <summary>
        /// ManualPickAndShip sets it to true around its ManualPick call and back to false
        /// afterwards.
        /// </summary>
        private bool isDirectShipping = false;
        private bool isCancelAllocated = false;
        /// <summary>
        /// Source of the allocation lines that ManualAllcationAndPick allocates and then picks;
        /// null there yields null data for CheckHasDetails.
        /// </summary>
        private IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess;
        /// <summary>
        /// Actions run by the dictionary ManualPick overload just before its commit, each called
        /// with the list of all pick details passed in.
        /// </summary>
        private List<
            Action<List<SCM.WMS7.Model.Models.shipping_pick_detail>>
        > _additionalCommitBeforeProcess;

        public void SetIsCancelAllocated(bool _isCancelAllocated)
        {
            this.isCancelAllocated = _isCancelAllocated;
        }
        /// <summary>
        /// Despite the method name, this stores the allocate-detail source used by
        /// ManualAllcationAndPick.
        /// </summary>
        public void SetGenerateShippingPickDetailProcess(IGenerateShippingAllocateDetailProcess generateShippingAllocateDetailProcess)
        {
            this.generateShippingAllocateDetailProcess = generateShippingAllocateDetailProcess;
        }

        /// <summary>
        /// Replaces, does not append to, the list of before-commit actions.
        /// </summary>
        public void SetAdditionalProcess(
            List<Action<List<SCM.WMS7.Model.Models.shipping_pick_detail
            >>> additionalProcess
        )
        {
            this._additionalCommitBeforeProcess = additionalProcess;
        }

        /// <summary>
        /// 自动拣货: picks the order's allocated pick lines (of the given lines / picks, null = all) line
        /// by line as far as possible, as CancelAllocateAsPossible cancels them; one result per line
        /// batch, IS_OK "N" with the error on failure, empty when nothing is allocated.
        /// </summary>
        public List<SyncResult> AutoPickAsPossible(string shippingOrderId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            // Resolves a PickProcessor from the container instead of using Processor. All batches
            // below share this one instance, and its TotalPickedQty is read after each Exceute.
            var pickProc = Unity.Resolve<PickProcessor>();
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Loads the order-level data once for the single order; the per-batch Fill in
            // queryBatchDataFunc adds details and picks.
            shippingRelatedData.Fill(new List<string> { shippingOrderId }, new List<shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>());
            // Lists the order line ids that still have picks with ALLOCATED_QTY above zero,
            // narrowed by lineIds and pickIds through GetProcessLineIds; OrderProcessAsPossible
            // splits these ids into batches.
            Func<List<decimal>> queryDataFunc = () =>
            {
                return GetProcessLineIds<shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == shippingOrderId
                && x.ALLOCATED_QTY > (decimal)0, x => x.ORDER_LINE_ID.Value, lineIds, pickIds);
            };
            // Groups the cached picks of the current batch by order line, so that all picks of one
            // line go to processFunc together as a single chunk.
            Func<IEnumerable<IGrouping<decimal, shipping_pick_detail>>> chunkDataFunc = () =>
            {
                return shippingRelatedData.GetPicks().GroupBy(n => n.ORDER_LINE_ID.Value);
            };
            // Runs for each batch. It reloads the batch's order details and their allocated picks
            // into the cache, then registers the order so that GetOrder, GetDetail and GetPicks
            // read from it.
            Action<BatchProcess<decimal>> queryBatchDataFunc = (batchProcess) =>
            {
                // Reads are tracked or not depending on whether the unit of work is in
                // detached-commit mode.
                shippingRelatedData.IsNoTracking = UnitOfWorkWrap.IsDetachedCommitted;
                var batchLineIds = batchProcess.GetProcessData();
                // Copies the batch ids into a decimal array for the detail filter on LINE_ID;
                // batchLineIds itself is used in the pick filter.
                var orderLineIds = batchLineIds.Cast<decimal>().ToArray();
                Expression<Func<shipping_pick_detail, bool>> pickWhereExp;
                // A non-empty pickIds list restricts the batch to those picks; null or an empty
                // list takes every allocated pick of the batch's lines.
                if (pickIds != null && pickIds.Count != 0)
                {
                    pickWhereExp = n => batchLineIds.Contains(n.ORDER_LINE_ID.Value) && n.ALLOCATED_QTY > (decimal)0 && pickIds.Contains(n.PICK_ID);
                }
                else
                {
                    pickWhereExp = n => batchLineIds.Contains(n.ORDER_LINE_ID.Value) && n.ALLOCATED_QTY > (decimal)0;
                }
                // Positional Fill: the new detail list and pick list are filled under the detail
                // filter on LINE_ID and the pick filter built above; the null arguments leave the
                // other collections unloaded.
                shippingRelatedData.Fill(new List<string> { shippingOrderId }, null, null, null, new List<shipping_order_detail>(), null, null, null, null, null,
                    new List<shipping_pick_detail>(), null, n => orderLineIds.Contains(n.LINE_ID), pickWhereExp);
                shippingRelatedData.Register(shippingOrderId);
                // Caches the outbound SKU data of the batch's details under SKU_OWNER_ID when it
                // is set, else OWNER_ID; this is skipped when no order was loaded.
                if (shippingRelatedData.GetOrder() != null)
                    CacheOwnerInfoExtensions.CacheOutboundSkuInfos(Unity.Resolve<CacheOwnerInfo>(), shippingRelatedData.GetOrder().SKU_OWNER_ID ?? shippingRelatedData.GetOrder().OWNER_ID, shippingRelatedData.GetDetailSkuIds());
            };
            // Picks one chunk, meaning the picks of one order line. The returned quantity is that
            // line's picked total, as TotalPickedQty reports it after Exceute.
            Func<List<shipping_pick_detail>, decimal> processFunc = (data) =>
            {
                // Attaches the chunk line's order detail to the unit of work before picking;
                // GetValueOrDefault gives 0 for a null line id.
                UnitOfWorkWrap.Tracking(shippingRelatedData.GetDetail(data.First().ORDER_LINE_ID.GetValueOrDefault()));
                pickProc.SetProcessData(data);
                pickProc.Exceute(shippingOrderId);
                return pickProc.TotalPickedQty;
            };

            // "自动拣货" is the operation name passed on; OrderProcessAsPossible drives the four
            // delegates above and builds the SyncResult list.
            return OrderProcessAsPossible(shippingOrderId, "自动拣货", queryDataFunc, chunkDataFunc,
                queryBatchDataFunc, processFunc, pickProc, false, false);
        }

        #region 手动拣货
        /// <summary>
        /// 手动拣货
        /// </summary>
        public void ManualPick(string shippingOrderId, string skuId, ShippingOrderOptions orderOptions = null, InvKeyDTO toInvKey = null, List<string> serialNos = null, List<SerialEntity> serialEntities = null)
        {
            // Uses the processor resolved in the constructor, so repeated calls on one service
            // reuse its state.
            var pickProc = Processor;
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var serialService = Unity.Resolve<SerialServiceNew>();
            // The pick lock is keyed by order and SKU. It is held for the whole method, including
            // the commit and UpdateWave, and disposed at the end of the using block.
            using (FunctionStatusProxyService.QuantumLockManagerProxy pickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Pick", orderId: shippingOrderId, skuId: skuId))
            {
                // The warehouse id is set before Lock so that the lock is scoped to the current
                // warehouse.
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                pickLock.Lock();
                // Called before any data is changed; the only commit in this method is
                // AppServiceCommon.Commit near the end.
                UnitOfWorkWrap.ProhibitCommit();
                //注册一个空字段的缓存,实际需要在处理方法后获取
                shippingRelatedData.Register(shippingOrderId);
                //拣货中的序列号需要另外一个功能码处理,要不然无法判断序列号已经被拣货的情况
                using (FunctionStatusProxyService.QuantumLockManagerProxy serialLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "SerialShipped", skuId: skuId))
                {
                    serialLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    // The serial check runs only when the caller asks for serial picking and the
                    // registered order exists.
                    if (orderOptions != null && orderOptions.IsSerialPicked)
                    {
                        if (shippingRelatedData.GetOrder() != null)
                        {
                            serialService.Init(shippingRelatedData.GetOrder().OWNER_ID, skuId, shippingRelatedData.GetOrder().SKU_OWNER_ID);
                            if (serialService.IsSerialSku())
                            {
                                // Serial numbers, when not passed, are taken as the distinct
                                // SERIAL_NO values of serialEntities; for example, entities A, A,
                                // B give A and B.
                                if ((serialNos == null || !serialNos.Any()))
                                {
                                    serialNos = serialEntities?.Select(n => n.SERIAL_NO)?.Distinct()?.ToList();
                                }
                                // The serial lock is taken only after the numbers pass
                                // CheckHasSerialNo, and only for serial-managed SKUs.
                                serialService.CheckHasSerialNo(skuId, serialNos, "拣货");
                                serialLock.Lock();
                            }
                            else
                            {
                                // Writes to the caller's options object, so the serial steps
                                // further down are skipped and the caller sees IsSerialPicked as
                                // false after the call.
                                orderOptions.IsSerialPicked = false;
                            }
                        }
                    }

                    // Runs after both locks and the serial check, and before the pick source is
                    // read, so it can change what GetProcessData returns.
                    preProcess?.Exceute();
                    // Where the caller sets no generate process, the order's allocated picks of the SKU are picked in full
                    // (the open pick statuses of DefaultPickGenerateDataProcess), as ManualAllocate takes the SKU's open lines.
                    var pickSource = generateProcess;
                    if (pickSource == null)
                    {
                        // Open order statuses whose picks may still be picked; picks also need
                        // ALLOCATED_QTY above zero.
                        var vaildStatus = new[] { OrderStatus.New, OrderStatus.PartPicked, OrderStatus.PartShipped };
                        var skuProcess = new Common.Processor.GenerateShippingPickProcess.DefaultPickDataGenerateDataProcess();
                        skuProcess.Init(_repo.GetQueryableByQuery<shipping_pick_detail>(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.SKU_ID == skuId
                            && vaildStatus.Contains(n.ORDER_STATUS_SC) && n.ALLOCATED_QTY > 0).ToList());
                        pickSource = skuProcess;
                    }
                    // The map from pick detail to quantity that the processor will pick.
                    var picks = pickSource.GetProcessData();
                    // Throws a BusinessException when the map is empty, before any order data is
                    // loaded.
                    CheckHasPicks(picks);
                    // The order lines touched by the picks; only these details are loaded and
                    // registered.
                    var orderLineIds = picks.Select(p => p.Key.ORDER_LINE_ID).Distinct().ToList();
                    // Increments a per-order counter in the "ShippingOrderManualProcessing" atomic
                    // cache for the rest of the pick, scoped to the warehouse like the locks.
                    using (var cacheManager = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId, null, null))
                    {
                        cacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                        cacheManager.Init(shippingOrderId, null, null);
                        cacheManager.Increment();
                        var orders = new List<SCM.WMS7.Model.Models.shipping_order>();
                        var details = new List<SCM.WMS7.Model.Models.shipping_order_detail>();
                        var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                        // Loads the order and only the picked lines that are neither cancelled nor
                        // closed into the lists passed in.
                        shippingRelatedData.Fill(new List<string>() { shippingOrderId }, orders, new List<shipping_process>(), new List<shipping_process_list>(), details, detailFilter: n => orderLineIds.Contains(n.LINE_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                        // Throws when every picked line is cancelled or closed, or when no line
                        // matched; nothing has been changed yet at this point.
                        if (!details.Any())
                        {
                            throw new BusinessException("没有需要处理的订单明细数据");
                        }
                        // With orderOptions given, the caller's object is changed by the next two
                        // lines; otherwise InitOptions supplies a fresh one.
                        var options = orderOptions ?? InitOptions();
                        options.IsExecuteDetailTimestamp = false;
                        options.ProhibitUpdateOrder = false;
                        // Options must be applied before SetProcessData and Exceute, which run
                        // with these settings.
                        InitProcess(pickProc, options);
                        // The header takes the stored status of the order's other lines with the new one of the picked lines
                        // (AllDetailStatus), as ManualAllocate's does: the related data holds the picked lines only.
                        pickProc.IsUsedNewUpdateOrder = true;
                        shippingRelatedData.Register(shippingOrderId, n => orderLineIds.Contains(n.LINE_ID));

                        if (orderOptions != null && orderOptions.IsSerialPicked)
                        {
                            //序列号管理的拣货需要生成OutboundSerialDetail
                            //序列号数量默认为1,输入多个序列号需要初始化序列号实体集合
                            if (serialEntities == null)
                            {
                                serialEntities = new List<SerialEntity>();
                                serialNos.ForEach(n =>
                                {
                                    // Each serial number passed as a plain string counts as one
                                    // unit.
                                    int packQty = 1;
                                    serialEntities.Add(new SerialEntity()
                                    {
                                        SERIAL_NO = n,
                                        PACK_QTY = packQty
                                    });
                                });
                            }

                            // Sums PACK_QTY per serial number, with null counted as 0; for
                            // example, entities A:1, A:2, B:null give {A:3, B:0}.
                            var serialSkuData = serialEntities.GroupBy(n => n.SERIAL_NO).ToDictionary(n => n.Key, n => n.Sum(p => p.PACK_QTY ?? 0));
                            // IsNotCheckInvSerialStatus selects the generator that skips the
                            // inventory serial-status check; otherwise details are matched on
                            // SerialLotMatchFields, or on no fields when that is null.
                            var outboundSerialDetails = orderOptions.IsNotCheckInvSerialStatus ? serialService.GenerateDetailsNoInvSerial(shippingOrderId, picks, serialSkuData, null) : serialService.
                                GenerateOrderDetails(shippingOrderId, picks, serialSkuData, orderOptions.SerialLotMatchFields ?? new List<string> { }, null);
                            // The same flag is passed to the service before Pick, so that it
                            // matches the generator chosen above.
                            serialService.SetIsNotCheckInvSerialStatus(orderOptions.IsNotCheckInvSerialStatus);
                            serialService.SetProcessData(outboundSerialDetails);
                            serialService.Pick();
                        }

                        //处理除库存操作外的所有逻辑
                        pickProc.SetProcessData(picks);
                        // Runs the pick. Afterwards PickDetails, SplitPickedIds and Order describe
                        // this run for the steps below.
                        pickProc.Exceute(shippingOrderId);
                        // The additional step gets the input map as Data and the split pick ids
                        // before it runs on the processor's pick details.
                        if (additionalProcess != null)
                        {
                            additionalProcess.Data = picks;
                        }
                        additionalProcess?.SetSplitPickedIds(pickProc.SplitPickedIds);
                        additionalProcess?.Exceute(pickProc.PickDetails);

                        // The single commit, made inside the cache-counter scope and before the
                        // wave update.
                        AppServiceCommon.Commit(this);
                    }
                    // Runs after the commit, still under both locks, for the wave of the order
                    // that was just picked.
                    UpdateWave(pickProc.Order.WAVE_ID);
                }
            }
        }


        public void ManualPick(List<string> shippingOrderIds, string skuId, ShippingOrderOptions orderOptions = null, InvKeyDTO toInvKey = null, List<string> serialNos = null)
        {
            var pickProc = Processor;
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var serialService = Unity.Resolve<SerialServiceNew>();
            // The lock is created without an order and then re-initialised for each order below;
            // each order is locked with NoWait under the same SKU.
            using (FunctionStatusProxyService.QuantumLockManagerProxy pickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Pick", skuId: skuId))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    pickLock.Init(shippingOrderId, null, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId);
                    pickLock.Lock();
                }

                // Picks for every order come from generateProcess, which has to be set; the
                // shippingOrderIds argument only decides which orders get locked.
                var picks = generateProcess.GetProcessData();
                CheckHasPicks(picks);
                // Groups picks by order, so that the counter, Fill and the loop below cover only
                // orders that actually have picks.
                var orderPicks = picks.GroupBy(p => p.Key.SHIPPING_ORDER_ID).ToArray();
                var milShippingOrderIds = orderPicks.Select(p => p.Key).ToList();
                using (var cacheManager = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", null, null, null))
                {
                    cacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var orderId in milShippingOrderIds)
                    {
                        cacheManager.Init(orderId, null, null);
                        cacheManager.Increment();
                    }
                    var orders = new List<SCM.WMS7.Model.Models.shipping_order>();
                    var details = new List<SCM.WMS7.Model.Models.shipping_order_detail>();
                    var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    // Details are filtered by SKU rather than by line id, excluding cancelled and
                    // closed lines across all the orders.
                    shippingRelatedData.Fill(milShippingOrderIds, orders, new List<shipping_process>(), new List<shipping_process_list>(), details, detailFilter: n => n.SKU_ID == skuId && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单明细数据");
                    }
                    //拣货中的序列号需锁定
                    using (FunctionStatusProxyService.QuantumLockManagerProxy serialLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "SerialShipped", skuId: skuId))
                    {
                        serialLock.SetWhId(CommonMethod.GetWhGid(Unity));
                        // The serial owner data is taken from the first loaded order and applies
                        // to all orders in the call.
                        if (orderOptions != null && orderOptions.IsSerialPicked && orders.Count > 0)
                        {
                            var shippingOrder = orders.First();
                            serialService.Init(shippingOrder.OWNER_ID, skuId, shippingOrder.SKU_OWNER_ID);
                            if (serialService.IsSerialSku())
                            {
                                serialService.CheckHasSerialNo(skuId, serialNos);
                                serialLock.Lock();
                            }
                            else
                            {
                                orderOptions.IsSerialPicked = false;
                            }
                        }
                        var options = orderOptions ?? InitOptions();
                        options.IsExecuteDetailTimestamp = false;
                        options.ProhibitUpdateOrder = false;
                        // A given toInvKey overrides the options' ToInvKey; without one the
                        // options keep their own value.
                        if (toInvKey != null)
                        {
                            options.ToInvKey = toInvKey;
                        }
                        InitProcess(pickProc, options);
                        // In this overload ProhibitCommit comes after the locks, the Fill and the
                        // serial check.
                        UnitOfWorkWrap.ProhibitCommit();
                        preProcess?.Exceute();
                        // Serial details are generated and picked once for all orders' picks
                        // together, before the per-order pick loop.
                        if (orderOptions != null && orderOptions.IsSerialPicked)
                        {
                            //序列号管理的拣货需要生成OutboundSerialDetail
                            serialService.GenerateDetails(null, picks, serialNos, orderOptions.SerialLotMatchFields ?? new List<string> { }, null);
                            serialService.SetProcessData(serialNos);
                            serialService.Pick();
                        }
                        var pickDetails = new List<SCM.WMS7.Model.Models.shipping_pick_detail>();
                        // Runs the processor once per order. Each order is registered first so
                        // that the processor reads that order's cached data, and each run's
                        // PickDetails is collected.
                        foreach (var shippingOrderPicks in orderPicks)
                        {
                            var shippingOrderId = shippingOrderPicks.Key;
                            shippingRelatedData.Register(shippingOrderId);
                            pickProc.SetProcessData(shippingOrderPicks.ToDictionary(n => n.Key, n => n.Value));
                            pickProc.Exceute(shippingOrderId);
                            additionalProcess?.SetSplitPickedIds(pickProc.SplitPickedIds);
                            pickDetails.AddRange(pickProc.PickDetails);
                        }
                        // The additional step runs once, after the loop, on the combined pick
                        // details of all orders.
                        if (additionalProcess != null)
                        {
                            additionalProcess.Data = picks;
                        }
                        additionalProcess?.Exceute(pickDetails);
                        AppServiceCommon.Commit(this);
                    }
                    // pickProc.Order is the order of the last Exceute, so the wave updated is that
                    // order's wave.
                    UpdateWave(pickProc.Order.WAVE_ID);
                }
            }
        }

        /// <summary>
        /// 手动拣货
        /// </summary>
        public void ManualPick(Dictionary<shipping_pick_detail, decimal> pickDatas
            , ShippingOrderOptions orderOptions = null,
            InvKeyDTO toInvKey = null, List<string> serialNos = null, bool isIgnoreStatus = false)
        {
            // Rejects an empty map before any lock or load.
            CheckHasPicks(pickDatas);
            var pickProc = Processor;
            var cacheShippingOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var serialService = Unity.Resolve<SerialServiceNew>();

            // Distinct order ids of the given picks; each is locked and counted once.
            var milShippingOrderIds = pickDatas.Select(p => p.Key.SHIPPING_ORDER_ID).Distinct().ToList();

            // Locks whole orders, with no SKU key, with NoWait for each order in turn.
            using (FunctionStatusProxyService.QuantumLockManagerProxy pickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Pick"))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var shippingOrderId in milShippingOrderIds)
                {
                    pickLock.Init(shippingOrderId, null, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait);
                    pickLock.Lock();
                }

                using (var cacheManager = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", null, null, null))
                {
                    cacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    foreach (var orderId in milShippingOrderIds)
                    {
                        cacheManager.Init(orderId, null, null);
                        cacheManager.Increment();
                    }
                    var orders = new List<SCM.WMS7.Model.Models.shipping_order>();
                    var details = new List<SCM.WMS7.Model.Models.shipping_order_detail>();
                    var pickList = new List<SCM.WMS7.Model.Models.shipping_pick_detail>();
                    var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    // Line and pick ids of the given picks restrict the details and picks that
                    // Fill loads.
                    var lineIds = pickDatas.Select(s => s.Key.ORDER_LINE_ID).Distinct().ToList();
                    var pickIds = pickDatas.Select(s => s.Key.PICK_ID).Distinct().ToList();
                    // Also loads the given picks themselves, excluding cancelled and closed ones,
                    // together with orders and details.
                    cacheShippingOrderRelatedData.Fill(milShippingOrderIds, orders, new List<shipping_process>(), new List<shipping_process_list>(), details,
                        null, null, null, null, null, pickList, null,
                        detailFilter: n => lineIds.Contains(n.LINE_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC),
                        pickFilter: n => pickIds.Contains(n.PICK_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单明细数据");
                    }
                    //拣货中的序列号需要另外一个功能码处理,要不然无法判断序列号已经被拣货的情况
                    var groupPicks = pickDatas.Keys.GroupBy(g => new { g.OWNER_ID, g.SKU_OWNER_ID, g.SKU_ID });
                    foreach (var pick in groupPicks)
                    {
                        using (FunctionStatusProxyService.QuantumLockManagerProxy serialLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "SerialShipped", skuId: pick.Key.SKU_ID))
                        {
                            serialLock.SetWhId(CommonMethod.GetWhGid(Unity));
                            // orderOptions is shared across groups. When one group's SKU is not
                            // serial-managed, IsSerialPicked is set to false for every group
                            // handled after it as well.
                            if (orderOptions != null && orderOptions.IsSerialPicked)
                            {
                                serialService.Init(pick.Key.OWNER_ID, pick.Key.SKU_ID, pick.Key.SKU_OWNER_ID);
                                if (serialService.IsSerialSku())
                                {
                                    serialService.CheckHasSerialNo(pick.Key.SKU_ID, serialNos);
                                    serialLock.Lock();
                                }
                                else
                                {
                                    orderOptions.IsSerialPicked = false;
                                }
                            }
                            // Rebuilt for each group: with orderOptions null, each group gets a
                            // fresh InitOptions object.
                            var options = orderOptions ?? InitOptions();
                            options.IsExecuteDetailTimestamp = false;
                            options.ProhibitUpdateOrder = false;
                            if (toInvKey != null)
                            {
                                options.ToInvKey = toInvKey;
                            }
                            // Re-applied per group before any Exceute of that group.
                            InitProcess(pickProc, options);
                            UnitOfWorkWrap.ProhibitCommit();
                            preProcess?.Exceute();
                            // isIgnoreStatus is passed to the processor for every order of the
                            // call.
                            pickProc.SetIsProcessIgnoreStatus(isIgnoreStatus);
                            // Within a group, picks are run per order, each after registering that
                            // order's cached data.
                            foreach (var shippingOrderPicks in pick.GroupBy(n => n.SHIPPING_ORDER_ID))
                            {
                                var shippingOrderId = shippingOrderPicks.Key;
                                cacheShippingOrderRelatedData.Register(shippingOrderId);
                                // Takes each pick's quantity from the caller's map; for example,
                                // the keys p1 and p2 with 2 and 3 give {p1:2, p2:3} for this
                                // order.
                                var picks = shippingOrderPicks.ToDictionary(v => v, v => pickDatas[v]);
                                pickProc.SetProcessData(picks);

                                pickProc.Exceute(shippingOrderId);
                                additionalProcess?.SetSplitPickedIds(pickProc.SplitPickedIds);
                                if (additionalProcess != null)
                                {
                                    // Unlike the other overloads, the additional step runs per
                                    // order and on the given pick keys, not on the processor's
                                    // PickDetails.
                                    additionalProcess.Data = picks;
                                    additionalProcess?.Exceute(picks.Keys.ToList());
                                }
                                // In this overload serial details are generated and picked after
                                // each order's Exceute, from that order's picks.
                                if (orderOptions != null && orderOptions.IsSerialPicked)
                                {
                                    serialService.GenerateDetails(null, picks, serialNos, orderOptions.SerialLotMatchFields ?? new List<string> { }, null);
                                    serialService.SetProcessData(serialNos);
                                    serialService.Pick();
                                }
                            }
                        }
                    }

                    // Each before-commit action receives every pick of the call, across all groups
                    // and orders.
                    if (_additionalCommitBeforeProcess != null)
                    {
                        foreach (var acp in _additionalCommitBeforeProcess)
                        {
                            acp(pickDatas.Keys.ToList());
                        }
                    }
                    AppServiceCommon.Commit(this);
                    // Updates each distinct wave of the loaded orders after the commit, skipping
                    // orders with a blank WAVE_ID.
                    foreach (var g in orders.GroupBy(g => g.WAVE_ID))
                    {
                        if (!string.IsNullOrWhiteSpace(g.Key))
                        {
                            UpdateWave(g.Key);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// 取消拣货: 生成处理给出的拣货记录及数量反向执行拣货流程, 前置和附加处理同拣货, 最后统一提交
        /// </summary>
        public void CancelPickToNew(string shippingOrderId, string skuId = null, ShippingOrderOptions orderOptions = null)
        {
            var pickProc = Processor;
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Same lock key as ManualPick (order and SKU, with SKU optional), so a cancel and a
            // pick of the same order and SKU do not run at the same time.
            using (var pickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Pick", orderId: shippingOrderId, skuId: skuId))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                pickLock.Lock();
                // No cache counter is taken here; the commit still comes only at the end.
                UnitOfWorkWrap.ProhibitCommit();
                shippingRelatedData.Register(shippingOrderId);
                // In this method preProcess runs before the picks are read from generateProcess,
                // which has to be set.
                preProcess?.Exceute();
                var picks = generateProcess.GetProcessData();
                // Throws when there is nothing to cancel.
                CheckHasCancelPicks(picks);
                // The options are used as given; unlike the pick paths, IsExecuteDetailTimestamp
                // and ProhibitUpdateOrder are left unchanged.
                var options = orderOptions ?? InitOptions();
                InitProcess(pickProc, options);
                pickProc.SetProcessData(picks);
                // Cancel takes the same process data as Exceute and reverses the pick.
                pickProc.Cancel(shippingOrderId);
                if (additionalProcess != null)
                {
                    additionalProcess.Data = picks;
                }
                additionalProcess?.Exceute(pickProc.PickDetails);
                AppServiceCommon.Commit(this);
            }
            // Runs after the lock is released, for the wave of the processor's order.
            UpdateWave(pickProc.Order.WAVE_ID);
        }

        /// <summary>
        /// Throws a BusinessException on an empty map; a null map makes Any throw
        /// ArgumentNullException instead.
        /// </summary>
        private void CheckHasCancelPicks(Dictionary<shipping_pick_detail, decimal> picks)
        {
            if (!picks.Any())
            {
                throw new BusinessException("没有需要取消拣货的分配数据");
            }
        }
        /// <summary>
        /// Same check for a list of repeated key-value pairs, where one pick detail may appear more
        /// than once.
        /// </summary>
        private void CheckHasCancelPicks(List<RepeatKeyValuePair<shipping_pick_detail, decimal>> picks)
        {
            if (!picks.Any())
            {
                throw new BusinessException("没有需要取消拣货的分配数据");
            }
        }
        /// <summary>
        /// The pick paths call this check; its message differs from the cancel check.
        /// </summary>
        private void CheckHasPicks(Dictionary<shipping_pick_detail, decimal> picks)
        {
            if (!picks.Any())
            {
                throw new BusinessException("没有需要拣货的分配数据");
            }
        }


        /// <summary>
        /// 手动分配并拣货
        /// </summary>
        public void ManualAllcationAndPick(string shippingOrderId, string skuId, ShippingOrderOptions orderOptions = null, List<string> serialNos = null, List<SerialEntity> serialEntities = null)
        {
            var allcationProc = Unity.Resolve<AllocationProcessor>();
            var serialService = Unity.Resolve<SerialServiceNew>();
            var pickProc = Processor;
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            // Registers the order before the lock; the Fill below loads its data.
            shippingRelatedData.Register(shippingOrderId);
            using (var pickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Pick", orderId: shippingOrderId, skuId: skuId))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                pickLock.Lock();
                // Null when no allocate-detail source was set; CheckHasDetails then decides
                // whether to throw.
                var shippingOrderPicks = generateShippingAllocateDetailProcess?.GetProcessData();
                CheckHasDetails(shippingOrderPicks);
                // Line ids of the lines to allocate; only these details are loaded.
                var lineIds = shippingOrderPicks.Select(p => p.ORDER_LINE_ID).Distinct().ToList();
                using (var cacheManager = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId, null, null))
                {
                    cacheManager.SetWhId(CommonMethod.GetWhGid(Unity));
                    cacheManager.Init(shippingOrderId, null, null);
                    cacheManager.Increment();
                    var orders = new List<SCM.WMS7.Model.Models.shipping_order>();
                    var details = new List<SCM.WMS7.Model.Models.shipping_order_detail>();
                    var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                    shippingRelatedData.Fill(new List<string>() { shippingOrderId }, orders, new List<shipping_process>(), new List<shipping_process_list>(), details, detailFilter: n => lineIds.Contains(n.LINE_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                    if (!details.Any())
                    {
                        throw new BusinessException("没有需要处理的订单明细数据");
                    }
                    //拣货中的序列号需要另外一个功能码处理,要不然无法判断序列号已经被拣货的情况
                    var order = shippingRelatedData.GetOrder();
                    using (var serialLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "SerialShipped", skuId: skuId))
                    {
                        serialLock.SetWhId(CommonMethod.GetWhGid(Unity));
                        if (orderOptions != null && orderOptions.IsSerialPicked && order != null)
                        {
                            serialService.Init(order.OWNER_ID, skuId, order.SKU_OWNER_ID);
                            //商品管理到序列号或者忽略序列号检查状态的商品
                            if (serialService.IsSerialSku() || (orderOptions != null && orderOptions.IsIgnoreSerialSkuCheck))
                            {
                                if ((serialNos == null || !serialNos.Any()))
                                {
                                    serialNos = serialEntities?.Select(n => n.SERIAL_NO)?.Distinct()?.ToList();
                                }
                                serialService.CheckHasSerialNo(skuId, serialNos);
                                serialLock.Lock();
                            }
                            else
                            {
                                orderOptions.IsSerialPicked = false;
                            }
                        }
                        preProcess?.Exceute();
                        var options = orderOptions ?? InitOptions();
                        options.IsExecuteDetailTimestamp = false;
                        options.ProhibitUpdateOrder = false;

                        allcationProc.SkipStep = OrderOptionStep.Pick;//跳过拣货,因为可能是无库存占位的情况
                        pickProc.SkipStep = OrderOptionStep.Pick;//跳过拣货,因为可能是无库存占位的情况
                        // Lets the processor pick lines whose status the allocation just changed
                        // in this same unit of work.
                        pickProc.SetIsProcessIgnoreStatus(true);

                        // Both processors get the same options object, and it must be applied
                        // before either runs.
                        InitProcess(allcationProc, options);
                        InitProcess(pickProc, options);
                        UnitOfWorkWrap.ProhibitCommit();
                        // Allocation runs first. Its PickDetails become the pick input below, so
                        // the pick covers exactly what was just allocated.
                        allcationProc.SetProcessData(shippingOrderPicks);
                        allcationProc.Exceute(shippingOrderId);

                        //处理除库存操作外的所有逻辑
                        pickProc.SetProcessData(allcationProc.PickDetails);
                        pickProc.Exceute(shippingOrderId);
                        if (orderOptions != null && orderOptions.IsSerialPicked)
                        {
                            //商品管理到序列号需要生成OutboundSerialDetail
                            //序列号数量默认为1,输入多个序列号需要初始化序列号实体集合
                            if (serialEntities == null)
                            {
                                serialEntities = new List<SerialEntity>();
                                serialNos.ForEach(n =>
                                {
                                    int packQty = 1;
                                    serialEntities.Add(new SerialEntity()
                                    {
                                        SERIAL_NO = n,
                                        PACK_QTY = packQty
                                    });
                                });
                            }
                            // Maps each allocated detail to its PICKED_QTY, with null as 0, as the
                            // quantity for serial generation.
                            var pickSkuData = allcationProc.PickDetails.ToDictionary(k => k, v => v.PICKED_QTY ?? 0);
                            var serialSkuData = serialEntities.GroupBy(n => n.SERIAL_NO).ToDictionary(n => n.Key, n => n.Sum(p => p.PACK_QTY ?? 0));
                            var outboundSerialDetails = orderOptions.IsNotCheckInvSerialStatus ? serialService.GenerateDetailsNoInvSerial(shippingOrderId, pickSkuData, serialSkuData, null) : serialService.
                                GenerateOrderDetails(shippingOrderId, pickSkuData, serialSkuData, orderOptions.SerialLotMatchFields ?? new List<string> { }, null);
                            serialService.SetIsNotCheckInvSerialStatus(orderOptions.IsNotCheckInvSerialStatus);
                            serialService.SetProcessData(outboundSerialDetails);
                            serialService.Pick();
                        }
                        // Here the additional step gets neither Data nor split ids, only the
                        // allocation's pick details.
                        additionalProcess?.Exceute(allcationProc.PickDetails);
                        AppServiceCommon.Commit(this);
                    }
                    // Runs after the commit, still under the pick lock.
                    UpdateWave(pickProc.Order.WAVE_ID);
                }
            }
        }

        private void CheckHasDetails(List<ShippingPickDetailQueryDTO> details)
        {
            // Throws when StringHelper.IsEmpty reports the list as empty.
            if (StringHelper.IsEmpty(details))
            {
                throw new BusinessException("没有需要分配的订单明细数据,请检查!");
            }
        }
        #endregion

        #region 直接拣货并发货
        /// <summary>
        /// 直接拣货并发货
        /// </summary>
        public void ManualPickAndShip(List<string> shippingOrderIds, ShippingOrderOptions orderOptions = null, InvKeyDTO toInvKey = null)
        {
            // With skuId null, the list overload takes its picks from generateProcess; the flag is
            // set to true only for the span of that call.
            isDirectShipping = true;
            ManualPick(shippingOrderIds, null, orderOptions, toInvKey);
            isDirectShipping = false;
        }
        #endregion

        /// <summary>
        /// 一个商品拣货多个订单数量
        /// </summary>
        public void MuliOrderManualPick(List<string> shippingOrderIds, string skuId, ShippingOrderOptions orderOptions = null, List<SerialEntity> serialEntities = null)
        {
            var pickProc = Processor;
            var shippingRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            var serialService = Unity.Resolve<SerialServiceNew>();


            // Locks each order under the SKU with NoWait before any pick data is read.
            using (var pickLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "Pick"))
            {
                pickLock.SetWhId(CommonMethod.GetWhGid(Unity));
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    pickLock.Init(shippingOrderId, null, condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, skuId: skuId);
                    pickLock.Lock();
                }
                var shippingOrderPicks = new Dictionary<string, Dictionary<shipping_pick_detail, decimal>>();
                foreach (var shippingOrderId in shippingOrderIds)
                {
                    // Reads each order's picks up front; a duplicate id in shippingOrderIds makes
                    // Dictionary.Add throw ArgumentException.
                    shippingOrderPicks.Add(shippingOrderId, generateProcessByOrder.GetProcessData(shippingOrderId));
                }
                //检查库存拣货Pick数量和输入的序列号数量是否相等
                if (serialEntities != null && serialEntities.Any())
                {
                    // Total pick quantity across all orders has to equal the total PACK_QTY; for
                    // example, picks 3 and 2 match entities 1, 1 and 3 (sum 5), but not 1 and 1.
                    var picks = shippingOrderPicks.SelectMany(n => n.Value).Sum(n => n.Value);
                    var pickSns = serialEntities.Sum(n => n.PACK_QTY);
                    if (picks != pickSns)
                    {
                        throw new BusinessException("序列号与拣货数量不匹配");
                    }
                }
                // The options are applied once and shared by every order in the loop.
                var options = orderOptions ?? InitOptions();
                options.IsExecuteDetailTimestamp = false;
                options.ProhibitUpdateOrder = false;
                InitProcess(pickProc, options);
                // Turns true only when serial entities were given and the first order was found
                // and locked for serials.
                var serialized = false;
                List<string> serialNos = new List<string>();
                UnitOfWorkWrap.ProhibitCommit();
                //拣货中的序列号需要另外一个功能码处理,要不然无法判断序列号已经被拣货的情况
                using (FunctionStatusProxyService.QuantumLockManagerProxy serialLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager(operation: "SerialShipped", skuId: skuId))
                {
                    serialLock.SetWhId(CommonMethod.GetWhGid(Unity));
                    if (serialEntities != null && serialEntities.Any())
                    {
                        // The first order's owner and SKU owner are used for the serial checks of
                        // every order.
                        shippingRelatedData.Register(shippingOrderIds.First());
                        if (shippingRelatedData.GetOrder() != null)
                        {
                            serialNos = serialEntities.Select(n => n.SERIAL_NO).Distinct().ToList();
                            serialService.Init(shippingRelatedData.GetOrder().OWNER_ID, skuId, shippingRelatedData.GetOrder().SKU_OWNER_ID);
                            serialService.CheckHasSerialNo(skuId, serialNos,"拣货");
                            serialLock.Lock();
                            serialized = true;
                        }
                    }
                   
                    // Serial numbers already consumed by earlier orders, so that each order draws
                    // new ones.
                    var usedSerialNos = new List<string>();
                    foreach (var shippingOrderId in shippingOrderIds)
                    {
                        shippingOrderPicks.TryGetValue(shippingOrderId, out var picks);
                        shippingRelatedData.Register(shippingOrderId);
                        // Orders with no picks are registered but get no counter, no Fill and no
                        // pick.
                        if (picks.Any())
                        {
                            var orderLineIds = picks.Select(p => p.Key.ORDER_LINE_ID).Distinct().ToList();

                            using (var shippingOrderLock = FunctionStatusProxyService.QuantumAtomicCacheManagerProxy.GetQuantumAtomicCacheManager<OrderOperationDesc>("ShippingOrderManualProcessing", shippingOrderId, null, null))
                            {
                                shippingOrderLock.SetWhId(CommonMethod.GetWhGid(Unity));
                                shippingOrderLock.Init(shippingOrderId, null, null);
                                shippingOrderLock.Increment();
                                var details = new List<SCM.WMS7.Model.Models.shipping_order_detail>();
                                var invalidStatus = new int[] { CommonStatus.Cancelled, CommonStatus.Closed };
                                shippingRelatedData.Fill(new List<string>() { shippingOrderId }, new List<SCM.WMS7.Model.Models.shipping_order>(), new List<shipping_process>(), new List<shipping_process_list>(), details, detailFilter: n => orderLineIds.Contains(n.LINE_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC));
                                if (!details.Any())
                                {
                                    throw new BusinessException("没有需要处理的订单明细数据");
                                }
                                // Registers the order with only its picked lines, replacing the
                                // unfiltered registration made above.
                                shippingRelatedData.Register(shippingOrderId, n => orderLineIds.Contains(n.LINE_ID));

                                if (serialized)
                                {
                                    //序列号管理的拣货需要生成OutboundSerialDetail
                                    var pickSkuQty = (int)picks.Sum(n => n.Value);
                                    var takenQty = 0m;
                                    // Takes unused entities in order while the running PACK_QTY
                                    // total stays within the order's quantity. With a quantity of
                                    // 2 and entities A:1, B:1, C:1, it takes A and B and stops at
                                    // C, whose running total is 3. It also stops at the first
                                    // entity that overshoots, so A:1 followed by B:2 takes only A.
                                    var inputSerialEntities = serialEntities.Where(n => !usedSerialNos.Contains(n.SERIAL_NO)).TakeWhile(n => (takenQty += n.PACK_QTY ?? 0) <= pickSkuQty);
                                    // Enumerating here runs the TakeWhile once, which advances
                                    // takenQty; it then sums per serial, as in ManualPick.
                                    var serialSkuData = inputSerialEntities.GroupBy(n => n.SERIAL_NO).ToDictionary(n => n.Key, n => n.Sum(p => p.PACK_QTY ?? 0));
                                    var outboundSerialDetails = options.IsNotCheckInvSerialStatus ? serialService.GenerateDetailsNoInvSerial(shippingOrderId, picks, serialSkuData, null) : serialService.
                                        GenerateOrderDetails(shippingOrderId, picks, serialSkuData, options.SerialLotMatchFields ?? new List<string> { }, null);
                                    serialService.SetIsNotCheckInvSerialStatus(options.IsNotCheckInvSerialStatus);
                                    serialService.SetProcessData(outboundSerialDetails);
                                    serialService.Pick();
                                    // Marks the serials placed in this order's outbound details as
                                    // used, so the next order skips them.
                                    usedSerialNos.AddRange(outboundSerialDetails.Select(n => n.SERIAL_NO).ToList());
                                }

                                pickProc.SetProcessData(picks);
                                pickProc.Exceute(shippingOrderId);
                                // The additional step runs per order, with that order's picks as
                                // Data and this run's split ids.
                                if (additionalProcess != null)
                                {
                                    additionalProcess.Data = picks;

                                }
                                additionalProcess?.SetSplitPickedIds(pickProc.SplitPickedIds);
                                additionalProcess?.Exceute(pickProc.PickDetails);
                            }
                        }
                    }
                }

                // One commit for all orders, made after the serial lock is released but while the
                // pick lock is still held.
                AppServiceCommon.Commit(this);
                // pickProc.Order is the last order picked, so its wave is the one updated.
                UpdateWave(pickProc.Order.WAVE_ID);
            }
        }


        #region 自定义发货生成发货信息

        /// <summary>
        /// Forwards to AppServiceCommon.SendMessage with this service's work context.
        /// </summary>
        private void SendMessage()
        {
            AppServiceCommon.SendMessage(Unity);
        }

        #endregion
    }
}
