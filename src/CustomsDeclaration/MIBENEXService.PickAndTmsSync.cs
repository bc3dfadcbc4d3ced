/*
 * Exposes the MIBENEX warehouse operations: receiving and pick confirmation, order allocation and
 * its cancellation, LPN moves, TMS status checks and sync, pick-and-ship, and attaching or
 * cancelling shipping details. Each method resolves a process or processor object from the Unity
 * container and configures it with the request data through setter or Init calls. It then hands
 * that object to a generic app service, or runs it directly. Several write methods follow the same
 * order: take a QuantumLockManagerProxy lock, set the warehouse id, call Lock, call
 * UnitOfWorkWrap.ProhibitCommit, run the work, and finish with one AppServiceCommon.Commit. The
 * attach and cancel methods share one CacheShippingOrderRelatedData instance across the
 * allocation, pick and shipping processors, running them forward to attach and in reverse to
 * cancel.
 */
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.CustomsDeclaration.MIBENEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.Move;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.Receipt;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.ShippingOrder.CustomAllocation;
using SCM.WMS7.Service.CustomsDeclaration.MIBENEX.SyncData;
using SCM.WMS7.Service.Tools;
using AutoMapper;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.Transaction;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataFilter;
using SCM.WMS7.Service.Common.DataFilter.WarehouseDataFilter;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Extensions;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using SCM.WMS7.Service.Cpc.Report;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ComponentModel;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// Every method resolves its collaborators from Unity on each call; only the repository is kept
    /// as a field.
    /// </summary>
    public class MIBENEXService : Common.ApplicationService.AppServiceBase
    {

        /// <summary>
        /// Generic repository used for the completion checks, the history and pick lookups, and the
        /// paged history query.
        /// </summary>
        CrudRepositoryBase _repo;

        public MIBENEXService(IWmsWorkContext unity, UnitOfWork<Model.Models.scmwmsContext> unitOfWork, UnitOfWorkWrap<Model.Models.scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        {
            // Resolved once in the constructor, so all methods of one service instance share this
            // repository.
            _repo = Unity.Resolve<CrudRepositoryBase>();
        }

        #region 收货完成通知
        /// <summary>
        /// 收货完成通知
        /// </summary>
        /// <param name="receivingDTO"></param>
        /// <returns></returns>
        public bool FinishedProductReceiving(ReceivingDTO receivingDTO)
        {
            // The generate process receives the receiving DTO and is plugged into the app service
            // before ManualReceiving runs, so receiving builds its receipt detail history from
            // this request.
            ReceiptReceivingAppService receiptAppService = Unity.Resolve<ReceiptReceivingAppService>();
            GenerateReceiptDetailHistoryProcess generateReceiptDetailHistoryProcess = Unity.Resolve<GenerateReceiptDetailHistoryProcess>();
            generateReceiptDetailHistoryProcess.SetReceivingData(receivingDTO);
            receiptAppService.SetGenerateProcess(generateReceiptDetailHistoryProcess);
            receiptAppService.ManualReceiving(receivingDTO.ReceiptId, receivingDTO.SkuId);
            // True when no receipt row for this id has TOTAL_RECEIVED_QTY above TOTAL_PUTAWAY_QTY;
            // e.g. received 10 and put away 10 gives true, received 10 and put away 6 gives false.
            // An id with no receipt row also gives true.
            return !_repo.GetQueryableByQuery<Model.Models.receipt>(x => x.RECEIPT_ID == receivingDTO.ReceiptId && x.TOTAL_RECEIVED_QTY > x.TOTAL_PUTAWAY_QTY).Any() ? true : false;
        }

        #endregion

        #region 完成分拣上架
        /// <summary>
        /// 完成分拣上架
        /// </summary>
        /// <param name="PickDTO"></param>
        /// <returns></returns>
        public PickResponseDTO FinishedProductPick(PickDTO PickDTO)
        {
            // Same pattern as receiving: the pick-detail process holds the request data and the
            // pick app service uses it during ManualPick.
            PickAppService shippingPickAppService = Unity.Resolve<PickAppService>();
            GenerateProductShippingPickDetailProcess generateProductShippingPickDetailProcess = Unity.Resolve<GenerateProductShippingPickDetailProcess>();
            generateProductShippingPickDetailProcess.SetPickData(PickDTO);
            shippingPickAppService.SetGenerateProcess(generateProductShippingPickDetailProcess);
            shippingPickAppService.ManualPick(PickDTO.ShippingOrderId, PickDTO.SkuId);

            // The flags are queried after ManualPick: IsLocPickComplete is true when no pick
            // detail of the order keeps ALLOCATED_QTY above 0, and IsOrderPickComplete when the
            // order header has no TOTAL_ALLOCATED_QTY above 0. PickIds are the ids the process
            // collected during the pick.
            return new PickResponseDTO()
            {
                PickIds = generateProductShippingPickDetailProcess.PickIds,

                IsLocPickComplete = !_repo.GetQueryableByQuery<Model.Models.shipping_pick_detail>(x => x.SHIPPING_ORDER_ID == PickDTO.ShippingOrderId && x.ALLOCATED_QTY > 0).Any(),
                IsOrderPickComplete = !_repo.GetQueryableByQuery<Model.Models.shipping_order>(x => x.SHIPPING_ORDER_ID == PickDTO.ShippingOrderId && x.TOTAL_ALLOCATED_QTY > 0).Any()

            };

        }
        #endregion

        #region 订单自动分配
        /// <summary>
        /// 自动分配
        /// <param Name="shippingOrderId">出货单号</param>
        /// <returns></returns>
        public void AutoAllocate(string shippingOrderId)
        {
            // The lock key is the Allocate operation plus the order id; CancelAllocate uses the
            // same key, so allocating and cancelling one order cannot overlap.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(OrderOperationDesc.Allocate, shippingOrderId))//并发控制
            {
                // The warehouse id is set before Lock is called so the lock carries the current
                // warehouse.
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                // Commits inside the conversion process are blocked so its changes are saved
                // together by the single Commit below, which also passes SendEventMessage as a
                // callback.
                UnitOfWorkWrap.ProhibitCommit();
                ConversionDetailProcess conversionDetailProcess = Unity.Resolve<ConversionDetailProcess>();
                // Init must run before Execute; it gives the process the order it works on.
                conversionDetailProcess.Init(shippingOrderId);
                conversionDetailProcess.Execute();
                AppServiceCommon.Commit(this, SendEventMessage);
            }
        }

        #endregion

        #region LPN移库
        /// <summary>
        /// LPN移库
        /// </summary>
        /// <param name="MoveInfo"></param>
        /// <param name="options"></param>
        public void Move(MoveDTO MoveInfo, InvMoveOptions options)
        {
            //移库并发
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("MIBENEX-LpnMove", MoveInfo.FromLoc, null, skuId: MoveInfo.SkuId))//并发控制
            {
                // The move lock is keyed by source location and SKU rather than by order. No
                // commit is blocked or called here; committing is left to the app service.
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                var appService = Unity.Resolve<InvMoveAppService>();
                // One process object is registered both as the inventory-building process and as
                // the generate process, so both steps work from the same MoveDTO.
                GenerateInvMoveProcess generateInvMoveProcess = Unity.Resolve<GenerateInvMoveProcess>();
                generateInvMoveProcess.Init(MoveInfo);
                appService.SetBuildInventoryProcess(generateInvMoveProcess);
                appService.SetGenerateProcess(generateInvMoveProcess);
                // Creates the move and confirms it in one call, using the caller's options.
                appService.CreatInvMoveOneKeyConfirm(options);
            }
        }
        #endregion
        #region  一件分配拣货

        /// <summary>
        /// 一键分配拣货
        /// </summary>
        /// <param Name="allocatePickDTO"></param>
        /// <returns></returns>
        public List<string> OneKeyAllocatePick(AllocatePickDTO allocatePickDTO)
        {
            // Only the generate process receives the request; the additional process is plugged in
            // empty and fills its PickIds while ManualAllcationAndPick runs.
            var shippingPickAppService = Unity.Resolve<PickAppService>();
            var sgspdp = Unity.Resolve<GenerateShippingAllocateDetailProcess>();
            var sgspdpe = Unity.Resolve<AdditionalShippingAllocateDetailProcess>();
            sgspdp.Init(allocatePickDTO);
            shippingPickAppService.SetGenerateShippingPickDetailProcess(sgspdp);
            shippingPickAppService.SetAdditionalProcess(sgspdpe);
            shippingPickAppService.ManualAllcationAndPick(allocatePickDTO.ShippingOrderId, allocatePickDTO.SkuId);
            // Returns the pick ids gathered by the additional process, not by the generate
            // process.
            return sgspdpe.PickIds;
        }
        #endregion

        #region 检验TMS订单状态




        /// <summary>
        /// 检验TMS订单状态
        /// </summary>
        /// <param name="orderId">出货单单号</param>
        /// <param name="status">状态</param>
        public void CheckTMSOrderStatus(string orderId, int status)
        {
            // Searches TMS for records whose ORDER_ID equals the given shipping order id.
            var searchParameters = new SearchParameters();
            searchParameters.QueryModel.Items.Add(new ConditionItem() { Field = "ORDER_ID", Value = orderId, Method = QueryMethod.Equal });

            var shippingOrderTms = new SCM.WMS7.Proxy.ThirdParty.TMSWebApiServiceClient().GetOrderListByPage(searchParameters);
            // A missing or empty result is a business error, so a caller cannot pass the check for
            // an order unknown to TMS.
            if (shippingOrderTms == null || !shippingOrderTms.Any())
            {
                throw new BusinessException(orderId + C.R("NO_DATA"));
            }

            // Only the first returned record is compared.
            var st = shippingOrderTms.First().STATUS_CODE;
            // Throws when the TMS status code is at or past the given status; e.g. status 30 with
            // a TMS code of 30 throws, while a code of 20 passes.
            if (Convert.ToInt32(st) >= status)
            {
                throw new BusinessException(orderId + "TMS发货订单数据已经审核，无法进行保存数据，请联系调度或专员处理");
            }
        }
        #endregion


        #region 同步出货数据

        /// <summary>
        /// 查询出货单数据
        /// </summary>
        /// <param name="orderId">出货单单号</param>
        /// <returns></returns>
        public ShippingToTmsDTO SearchOrderData(string orderId)
        {

            // Register loads the order and its related data into the cache, and the existence
            // check runs before any DTO is built.
            CacheShippingOrderRelatedData data = Unity.Resolve<CacheShippingOrderRelatedData>();
            data.Register(orderId);
            data.GetOrder().CheckExists(Tips.ORDER_NOTFOUND);
            // Header and all detail lines are built from the same cached data, so they describe
            // one snapshot of the order.
            return new ShippingToTmsDTO()
            {
                ORDER_DATA = data.BuildOrderDTO(),
                ORDER_DETAILS = data.BuildAllOrderDetailDTO()
            };
        }
        #endregion
        #region 同步数据
        public void SyncDataToTMS(string shippingOrderId, string syncType)
        {
            // The lock is keyed by sync type and order id, so different sync types on one order
            // can run side by side. The RetyThreeTimes condition is passed to the lock manager.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager<SyncOrderInfoOperationDesc>(syncType, shippingOrderId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))//并发控制
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                SyncDataToTmsProcess process = Unity.Resolve<SyncDataToTmsProcess>();
                // Commits are blocked while the chosen sync process runs; the Commit at the end
                // saves its changes, with no callback.
                UnitOfWorkWrap.ProhibitCommit();
                ISyncDataProcess syncDataProcess = GetSyncInfo(syncType);
                syncDataProcess.Init(shippingOrderId);
                syncDataProcess.Execute();
                AppServiceCommon.Commit(this);
            }
        }
        /// <summary>
        /// Maps each SyncOrderInfoOperationDesc constant to its process: the order header, the
        /// order details or the shipping history. Any other value returns null.
        /// </summary>
        private ISyncDataProcess GetSyncInfo(string SyncType)
        {
            switch (SyncType)
            {
                case SyncOrderInfoOperationDesc.SyncShippingOrderToTMS:
                    return Unity.Resolve<SyncOrderProcess>();
                case SyncOrderInfoOperationDesc.SyncShippingOrderDetailToTMS:
                    return Unity.Resolve<SyncOrderDetailProcess>();
                case SyncOrderInfoOperationDesc.SyncShippingHistoryDetailToTMS:
                    return Unity.Resolve<SyncOrderHistoryProcess>();
                default:
                    return null;
            }
        }

        #endregion

        #region 拣货并发货
        /// <summary>
        /// 拣货并发货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        public void PickAndShip(string shippingOrderId, List<PickAndShipDTO> datas)
        {
            PickAppService shippingPickAppService = Unity.Resolve<PickAppService>();
            GenerateShippingPickDetailProcess generateShippingPickDetailProcess = Unity.Resolve<GenerateShippingPickDetailProcess>();
            // The pick data goes into the generate process, which the app service uses when it
            // picks and ships.
            generateShippingPickDetailProcess.SetData(datas);
            shippingPickAppService.SetGenerateProcess(generateShippingPickDetailProcess);
            // The single order is wrapped in a list to fit the batch signature of
            // ManualPickAndShip.
            shippingPickAppService.ManualPickAndShip(new List<string>() { shippingOrderId });
        }

        #endregion

        #region 取消分配

        /// <summary>
        /// 取消分配
        /// <param Name="shippingOrderId">出货单号</param>
        /// <returns></returns>
        public void CancelAllocate(string shippingOrderId)
        {
            // Uses the same Allocate lock key as AutoAllocate and the same prohibit-then-commit
            // pattern, running the cancel conversion instead.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(OrderOperationDesc.Allocate, shippingOrderId))//并发控制
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                UnitOfWorkWrap.ProhibitCommit();

                var bs = Unity.Resolve<CancelConversionDetailProcess>();
                bs.Init(shippingOrderId);
                bs.Execute();
                AppServiceCommon.Commit(this, SendEventMessage);
            }
        }

        #endregion

        #region 手工转换库位

        /// <summary>
        /// 转换库位
        /// <param Name="shippingOrderId">出货单号</param>
        /// <returns></returns>
        public void ManualChangeDetailLoc(string shippingOrderId, decimal lineId, List<ConvertLocDTO> datas)
        {
            // Adding lineId to the lock key narrows it to one order line, so other lines of the
            // same order can be converted at the same time.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(OrderOperationDesc.Allocate, shippingOrderId, lineId))//并发控制
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                lockManager.Lock();
                UnitOfWorkWrap.ProhibitCommit();
                var bs = Unity.Resolve<ConvertDetailLocProcess>();
                // The process gets the order, the line and the target location data before
                // Execute.
                bs.Init(shippingOrderId, lineId, datas);
                bs.Execute();
                AppServiceCommon.Commit(this, SendEventMessage);
            }
        }

        #endregion

        #region 挂载

        /// <summary>
        /// 挂载出货单详情
        /// </summary>
        /// <param name="editDTOs"></param>
        public void AttachOrderDetailsAndShipping(List<ShippingOrderDetailEditDTO> editDTOs)
        {
            // An empty list returns before any lock or commit; a null list would throw here.
            if (editDTOs.Count == 0)
            {
                return;
            }

            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            IShippingOrderProcessService shippingOrderProcessService = Unity.Resolve<IShippingOrderProcessService>();
            AllocationProcessor allocationProcessor = Unity.Resolve<AllocationProcessor>();
            PickProcessor pickProcessor = Unity.Resolve<PickProcessor>();
            ShippingProcessor shippingProcessor = Unity.Resolve<ShippingProcessor>();
            // One lock manager is re-initialized with each order id and locked in turn. All orders
            // in the batch are therefore locked before any data changes.
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(OrderOperationDesc.SaveShippingOrder))//并发控制
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                // GroupBy is deferred, so each of the two loops regroups the same list and sees
                // the same keys.
                IEnumerable<IGrouping<string, ShippingOrderDetailEditDTO>> groups = editDTOs.GroupBy(n => n.SHIPPING_ORDER_ID);

                foreach (IGrouping<string, ShippingOrderDetailEditDTO> group in groups)
                {
                    lockManager.Init(group.Key);
                    lockManager.Lock();
                }
                UnitOfWorkWrap.ProhibitCommit();

                // For each order: load it into the shared cache, attach the new details, update
                // the order, then allocate, pick and ship. Each processor consumes the previous
                // one's output.
                foreach (IGrouping<string, ShippingOrderDetailEditDTO> group in groups)
                {
                    //缓存挂载
                    cacheShippingOrderRelatedData.Register(group.Key);
                    // Details are attached with mode "new"; the processors below read them through
                    // the shared cache.
                    shippingOrderProcessService.AttachOrderDetails(group.ToList(), "new");
                    shippingOrderProcessService.UpdateOrder(false);

                    //处理
                    allocationProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    // The processors ignore order status and get the no-reload option; each has
                    // DisabledAutoCommit set so nothing is saved before the final Commit.
                    allocationProcessor.SetIsProcessIgnoreStatus(true);
                    allocationProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                    allocationProcessor.SkipStep = OrderOptionStep.Pick;
                    allocationProcessor.IsUsedNewUpdateOrder = true;
                    // Allocation input maps each processed LINE_ID to its full ORDER_QTY; a
                    // repeated LINE_ID would make ToDictionary throw.
                    allocationProcessor.SetProcessData(shippingOrderProcessService.ProcessDetails.ToDictionary(k => k.LINE_ID, v => v.ORDER_QTY));
                    allocationProcessor.DisabledAutoCommit();
                    allocationProcessor.Exceute(group.Key);

                    pickProcessor.IsUsedNewUpdateOrder = true;
                    pickProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    pickProcessor.SkipStep = OrderOptionStep.Pick;
                    pickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                    pickProcessor.DisabledAutoCommit();
                    pickProcessor.SetIsProcessIgnoreStatus(true);
                    // Picks exactly what allocation produced.
                    pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                    pickProcessor.Exceute(group.Key);

                    shippingProcessor.IsUsedNewUpdateOrder = true;
                    shippingProcessor.SetIsProcessIgnoreStatus(true);
                    shippingProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    // Ships exactly what the pick produced.
                    shippingProcessor.SetProcessData(pickProcessor.PickDetails);
                    shippingProcessor.DisabledAutoCommit();
                    shippingProcessor.Exceute(group.Key);
                }
                // One commit covers every order in the batch; its callback starts a background
                // task with the warehouse context that sends the event log.
                AppServiceCommon.Commit(this, () => TaskContext.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                }));
            }
        }
        #endregion

        #region 取消
        /// <summary>
        /// The ids are SHIPPING_HISTORY_ID values; an empty list returns without locking or
        /// committing.
        /// </summary>
        public void CancelShippingAndDelDetail(List<string> ids)
        {
            if (ids.Count == 0)
            {
                return;
            }
            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = Unity.Resolve<CacheShippingOrderRelatedData>();
            IShippingOrderProcessService shippingOrderProcessService = Unity.Resolve<IShippingOrderProcessService>();
            AllocationProcessor allocationProcessor = Unity.Resolve<AllocationProcessor>();
            PickProcessor pickProcessor = Unity.Resolve<PickProcessor>();
            ShippingProcessor shippingProcessor = Unity.Resolve<ShippingProcessor>();

            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager(OrderOperationDesc.CancelShipping))//并发控制
            {
                lockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                // Loads every requested history row, blocking on the async query.
                var shippingHistorys = _repo.GetByQueryAsync<shipping_detail_history>(x => ids.Contains(x.SHIPPING_HISTORY_ID)).Result;
                // Locks are taken per order and order line, and all are taken before commits are
                // blocked and any change is made.
                var groupHistory = shippingHistorys.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID });

                foreach (var item in groupHistory)
                {
                    lockManager.Init(item.Key.SHIPPING_ORDER_ID, item.Key.ORDER_LINE_ID);
                    lockManager.Lock();
                }
                // Pick details for all histories are loaded in one query and filtered per order
                // inside the loop.
                var nowPickIds = shippingHistorys.Select(n => n.PICK_ID).Distinct().ToList();
                List<shipping_pick_detail> shippingPickDetails2 = _repo.GetByQueryAsync<shipping_pick_detail>(x => nowPickIds.Contains(x.PICK_ID)).Result;


                UnitOfWorkWrap.ProhibitCommit();
                var grouPick = shippingHistorys.GroupBy(n => n.SHIPPING_ORDER_ID);
                // For each order, cancellation runs in the reverse order of attaching: shipping,
                // then pick, then allocation. This unwinds each stage from the one after it.
                foreach (var item in grouPick)
                {
                    cacheShippingOrderRelatedData.Register(item.Key);
                    // The histories and their pick details are attached to the cache, so the
                    // processors cancel exactly these records.
                    cacheShippingOrderRelatedData.AttachDetailHistorys(item.ToList());//挂载历史
                    var nowPickIds2 = item.Select(n => n.PICK_ID).Distinct().ToList();
                    List<shipping_pick_detail> shippingPickDetails = shippingPickDetails2.Where(n => n.SHIPPING_ORDER_ID == item.Key && nowPickIds2.Contains(n.PICK_ID)).ToList();
                    cacheShippingOrderRelatedData.AttachPicks(shippingPickDetails);
                    var selectedDetailHistory = item.ToList();


                    shippingProcessor.IsUsedNewUpdateOrder = true;
                    shippingProcessor.DisabledAutoCommit();
                    shippingProcessor.SetIsProcessIgnoreStatus(true);
                    shippingProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    shippingProcessor.SetCancelProcessData(selectedDetailHistory);
                    shippingProcessor.Cancel(item.Key);

                    pickProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    pickProcessor.SkipStep = OrderOptionStep.Pick;
                    pickProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                    pickProcessor.IsUsedNewUpdateOrder = true;
                    pickProcessor.DisabledAutoCommit();
                    pickProcessor.SetIsProcessIgnoreStatus(true);
                    pickProcessor.SetProcessData(shippingPickDetails);
                    pickProcessor.Cancel(item.Key);

                    allocationProcessor.SetRelatedData(cacheShippingOrderRelatedData);
                    allocationProcessor.SetIsProcessIgnoreStatus(true);
                    allocationProcessor.SetOptions(new ShippingOrderOptions() { IsNotReloadDetail = true });
                    allocationProcessor.SkipStep = OrderOptionStep.Pick;
                    allocationProcessor.IsUsedNewUpdateOrder = true;
                    // Allocation cancels what the pick processor reports in its PickDetails after
                    // its own cancel.
                    allocationProcessor.SetProcessData(pickProcessor.PickDetails);
                    allocationProcessor.DisabledAutoCommit();
                    allocationProcessor.Cancel(item.Key);

                    var lindIds = item.Select(n => (decimal)n.ORDER_LINE_ID).Distinct().ToList();
                    // Only lines touched by the cancelled histories are re-examined.
                    var orderDetails = cacheShippingOrderRelatedData.GetDetails(lindIds);

                    foreach (var detail in orderDetails)
                    {
                        // restQty is ORDER_QTY reduced by the line's allocated, picked and shipped
                        // quantities.
                        var restQty = CommonMethod.GetDecReduce(detail.ORDER_QTY, detail.ALLOCATED_QTY, detail.PICKED_QTY, detail.SHIPPED_QTY);

                        // When restQty still equals ORDER_QTY, nothing is left against the line
                        // after the cancels. Its UDF, lot and detail rows are then deleted, and
                        // the line is dropped from the cached details.
                        if (restQty == detail.ORDER_QTY)
                        {
                            UnitOfWorkWrap.Delete(cacheShippingOrderRelatedData.GetDetailUdf(detail.LINE_ID));
                            UnitOfWorkWrap.Delete(cacheShippingOrderRelatedData.GetDetailLot(detail.LINE_ID));
                            UnitOfWorkWrap.Delete(cacheShippingOrderRelatedData.GetDetail(detail.LINE_ID));
                            cacheShippingOrderRelatedData.GetDetails().Remove(detail);
                        }
                        else
                        {
                            // Otherwise the line keeps its remaining work, and ORDER_QTY is
                            // reduced by the SHIPPED_QTY of this batch's histories for that line.
                            detail.ORDER_QTY = CommonMethod.GetDecReduce(detail.ORDER_QTY, item.Where(s => (decimal)s.ORDER_LINE_ID == detail.LINE_ID).Sum(s => s.SHIPPED_QTY));
                        }

                    }
                    var shippingShipIds = item.Select(n => n.SHIPPING_HISTORY_ID).Distinct().ToList();
                    // The cancelled histories and picks are removed from the cache so the status
                    // update below sees only the records that remain.
                    cacheShippingOrderRelatedData.GetShippingHistoryDetails().RemoveAll(r => shippingShipIds.Contains(r.SHIPPING_HISTORY_ID));
                    cacheShippingOrderRelatedData.GetPicks().RemoveAll(r => nowPickIds2.Contains(r.PICK_ID));
                    var flow = Unity.Resolve<OutboundFunction>();
                    // Recomputes the order status from the updated cache.
                    flow.UpdateShippingOrderStatus(Unity, cacheShippingOrderRelatedData);
                }
                // One commit saves all orders; its callback sends the event log from a background
                // task, as in the attach flow.
                AppServiceCommon.Commit(this, () => TaskContext.RunAsync(new TaskContextWithWh(Unity), taskUnity =>
                {
                    taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                }));
            }


        }
        #endregion

        #region 查询
        public List<ShippingDetailHistoryQueryDTO> SearchShippingHistoryByUser(SearchParameters search)
        {
            // The user's allowed values come from USERINFO_UDF1 as a comma-separated list with
            // empty entries dropped; e.g. "A,,B" gives A and B.
            var warehouses = UserContext.GetLoginUser().USERINFO_UDF1?.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
            // A user with no values gets an empty list, and no query runs.
            if (warehouses == null || warehouses.Count == 0)
            {
                return new List<ShippingDetailHistoryQueryDTO>() { };
            }
            // Adds an In filter on LOT_ATTR06 to the caller's search object, so only history rows
            // tagged with one of the user's values are returned.
            search.QueryModel.Items.Add(new ConditionItem()
            {
                Field = "LOT_ATTR06",
                Method = QueryMethod.In,
                Value = warehouses.ToArray()
            });
            // Runs the paged query and maps the rows to query DTOs.
            return Mapper.Map<List<shipping_detail_history>, List<ShippingDetailHistoryQueryDTO>>(_repo.GetByPageAsync<shipping_detail_history>(search).Result.ToList());
        }
        #endregion
    }

    /// <summary>
    /// 快消操作描述
    /// </summary>
    public class SyncOrderInfoOperationDesc
    {
        /// <summary>
        /// Each constant's value equals its own name through nameof; these strings select the
        /// process in GetSyncInfo and name the lock operation, while Description holds the display
        /// text.
        /// </summary>
        [Description("同步出库单")]
        public const string SyncShippingOrderToTMS = nameof(SyncShippingOrderToTMS);

        [Description("同步出库单明细")]
        public const string SyncShippingOrderDetailToTMS = nameof(SyncShippingOrderDetailToTMS);

        [Description("同步出库订单发货明细")]
        public const string SyncShippingHistoryDetailToTMS = nameof(SyncShippingHistoryDetailToTMS);

    }
}
