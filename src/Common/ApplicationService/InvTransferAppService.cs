/*
 * Drives inventory transfer orders through creation, allocation, cancelling allocation,
 * confirmation, line deletion and closing. Each time it resolves an InvTransferServiceNew from the
 * container, gives it options and preloaded caches, and calls one operation on it. Setters store
 * the options and processing hooks that later calls read, so they must run before the operation
 * that needs them. The three AsPossible methods take a named lock, load the transfer and its
 * eligible lines into a CacheInvTransferRelatedData, work the lines in fixed-size batches and
 * return SyncResult entries. Allocation and confirmation update the order header once, after all
 * batches.
 */
using Autofac;
using FunctionStatusProxyService;
using Quantum.Framework;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Billing;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.InvTransfer;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Move;
using SCM.WMS7.Service.Replenishment;
using SCM.WMS7.Service.Stockup;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;

namespace SCM.WMS7.Service.Common.ApplicationService
{
    ///<summary>
    /// 调拨业务
    ///</summary>
    public class InvTransferAppService : AppServiceBase
    {
        ///<summary>
        /// 调拨配置
        ///</summary>
        private Inv.InvTransferServiceOptions options;
        ///<summary>
        /// 额外的处理（拣货任务生成后&任务匹配前）
        ///</summary>
        private SCM.WMS7.Service.Common.Processor.IDataProcessor<inv_transfer_pick_detail> additionalProcess;
        ///<summary>
        /// 构建库存处理程序
        ///</summary>
        private SCM.WMS7.Service.Inv.IAssignInv constructInv;

        ///<summary>
        /// 生成拣货数据处理程序
        ///</summary>
        private SCM.WMS7.Service.Common.Processor.InvTransfer.IGenerateTransferPickProcess generateProcess;
        ///<summary>
        /// 确认前预处理
        ///</summary>
        private SCM.WMS7.Service.Common.Processor.InvTransfer.IConfirmPreProcess confirmPreProcess;
        ///<summary>
        /// 生成调拨明细
        ///</summary>
        private Processor.InvTransfer.IGenerateInvTransferDetailEditDTOProcess generateDetailDTOProcess;
        /// <summary>调拨应用服务</summary>
        /// <param name="Unity">工作单元</param>
        /// <param name="unitOfWork">单据上下文</param>
        /// <param name="UnitOfWorkWrap">事物包装</param>
        public InvTransferAppService(IWmsWorkContext Unity, UnitOfWork<scmwmsContext> unitOfWork,
            UnitOfWorkWrap<scmwmsContext> UnitOfWorkWrap) : base(Unity, unitOfWork, UnitOfWorkWrap)
        {
        }
        /// <summary>设置额外处理逻辑</summary>
        /// <param name="additionalProcess">额外处理逻辑</param>
        public void SetAdditionalProcess(Common.Processor.IDataProcessor<inv_transfer_pick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }
        /// <summary>设置库存构建程序</summary>
        /// <param name="buildInventoryProcess">库存构建程序</param>
        public void SetBuildInventoryProcess(Inv.IAssignInv buildInventoryProcess)
        {
            this.constructInv = buildInventoryProcess;
        }
        /// <summary>设置调拨配置</summary>
        /// <param name="options">调拨配置</param>
        public void SetOptions(Inv.InvTransferServiceOptions options)
        {
            // The stored object is read by each operation below; when SetOptions was never called,
            // each operation creates a default options object instead.
            this.options = options;
        }
        /// <summary>设置数据生成器</summary>
        /// <param name="generateProcess">生成器</param>
        public void SetGenerateProcess(IGenerateTransferPickProcess generateProcess)
        {
            // This overload, chosen by parameter type, supplies the pick data that TransferConfirm
            // reads; it must be called before TransferConfirm.
            this.generateProcess = generateProcess;
        }

        ///<summary>
        /// 设置数据生成器
        ///</summary>
        ///<param name="generateProcess">生成器</param>
        public void SetGenerateProcess(IGenerateInvTransferDetailEditDTOProcess generateProcess)
        {
            // Same method name but a different parameter type, so this overload fills a separate
            // field from the one TransferConfirm uses.
            this.generateDetailDTOProcess = generateProcess;
        }

        /// <summary>设置确认前逻辑</summary>
        /// <param name="confirmPreProcess">确认前逻辑</param>
        public void SetConfirmPreProcess(Processor.InvTransfer.IConfirmPreProcess confirmPreProcess)
        {
            this.confirmPreProcess = confirmPreProcess;
        }

        /// <summary>
        /// 调拨确认: confirms the transfer's lines and picks that the generate process (SetGenerateProcess)
        /// gives, after the confirm pre-process (SetConfirmPreProcess) has run on them, under the
        /// transfer's confirm lock; committed at the end.
        /// </summary>
        public void TransferConfirm(string invTransferId)
        {
            // The lock key pairs the confirm lock name with this transfer ID, and all work waits
            // until Lock returns; leaving the using block disposes the lock, also on an exception.
            using (var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager("InvTransferConfirm", invTransferId, null))
            {
                quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLock.Lock();
                // generateProcess must be set through the IGenerateTransferPickProcess overload
                // first; its result is a set of key/value pairs whose keys are handed over as the
                // lines and whose values, flattened, as the picks.
                var processData = generateProcess.GetProcessData();
                // The pre-process is optional and works on the same data object before it is split
                // below, so any change it makes to that object reaches Confirm.
                confirmPreProcess?.Exceute(processData);
                var transferProc = Unity.Resolve<InvTransferServiceNew>();
                transferProc.SetOptions(options ?? new Inv.InvTransferServiceOptions());
                transferProc.Init(invTransferId);
                transferProc.SetDetails(processData.Keys.ToList());
                transferProc.SetProcessData(processData.SelectMany(n => n.Value).ToList());
                transferProc.Confirm();
                // Commit runs only after Confirm returns, so a failing confirm leaves nothing
                // committed by this method.
                Commit();
            }
        }

        /// <summary>按编辑数据创建调拨单并一键分配、确认</summary>
        /// <param name="order">调拨单（含明细 InvTransferDetails）</param>
        public void OnekeyConfirm(SCM.WMS7.DTO.Edit.InvTransferEditDTO order)
        {
            var transferProc = Unity.Resolve<InvTransferServiceNew>();
            transferProc.SetOptions(options ?? new Inv.InvTransferServiceOptions());
            // Creation, allocation and confirmation happen inside the service in one call; no
            // Commit call is made here.
            transferProc.CreateAndOneClickConfirm(order);
        }

        /// <summary>按编辑数据创建调拨单并一键分配</summary>
        /// <param name="order">调拨单（含明细 InvTransferDetails）</param>
        public void OnekeyAllocate(SCM.WMS7.DTO.Edit.InvTransferEditDTO order)
        {
            var transferProc = Unity.Resolve<InvTransferServiceNew>();
            transferProc.SetOptions(options ?? new Inv.InvTransferServiceOptions());
            // Order matters: the header is created, then its lines, then those lines are
            // allocated; no Commit call is made here.
            transferProc.Create(order);
            transferProc.CreateDetails(order.InvTransferDetails);
            transferProc.Allocate();
        }

        /// <summary>删除调拨单的指定明细行</summary>
        public void DeleteDetails(string invTransferId, List<decimal> lineIds)
        {
            var transferProc = Unity.Resolve<InvTransferServiceNew>();
            transferProc.SetOptions(options ?? new Inv.InvTransferServiceOptions());
            transferProc.Init(invTransferId);
            // Only the given line IDs are removed, and no Commit call is made here.
            transferProc.DeleteDetails(lineIds);
        }

        /// <summary>分配调拨单的指定明细行（失败时抛出）</summary>
        public void AllocateByLineIds(string invTransferId, List<decimal> lineIds)
        {
            // The per-line results are dropped; a failure reaches the caller only as an exception
            // thrown by the allocation.
            TransferAllocateAsPossible(invTransferId, lineIds);
        }

        /// <summary>关闭调拨单（按 SetOptions 设置的调拨配置）</summary>
        /// <param name="invTransferId">调拨单</param>
        public void CloseTransfer(string invTransferId)
        {
            var transferProc = Unity.Resolve<InvTransferServiceNew>();
            transferProc.SetOptions(options ?? new Inv.InvTransferServiceOptions());
            transferProc.Init(invTransferId);
            // Close works on the transfer loaded by Init, so Init must run first; no Commit call
            // is made here.
            transferProc.Close();
        }

        /// <summary>按上架任务生成库存调拨单并一键确认（同收货单上架确认的库位标记调拨）</summary>
        /// <param name="receiptId">收货单</param>
        /// <param name="tasks">已确认的上架任务</param>
        /// <param name="isCommit">是否立即提交</param>
        public void CreatInvTrasferByPutawayTaskOneKeyConfirm(string receiptId, List<putaway_task_detail> tasks, bool isCommit)
        {
            var invPutawayProcess = unity.Resolve<PutawayInvTrasferByLocFlagProcess>();
            invPutawayProcess.InitData(receiptId, tasks);
            invPutawayProcess.InvTrasferOneKeyConfirm();
            // With isCommit false nothing is committed here, so the caller must commit together
            // with its own work.
            if (isCommit)
            {
                Commit();
            }
        }

        /// <summary>构建库存唯一键</summary>
        /// <param name="fromInvInfo">库存对象</param>
        /// <returns>库存唯一键</returns>
        private string BuildInvUniqueKey(InvKey fromInvInfo)
        {
            // A null key yields an empty string instead of throwing.
            if (fromInvInfo == null)
            {
                return String.Empty;
            }
            // Every public property of InvKey takes part in the key, so adding a property to
            // InvKey changes every key built here.
            List<string> properties = typeof(SCM.WMS7.DTO.Api.InvKey).GetProperties().Select(n => n.Name).ToList();
            return CommonMethod.GenerateUniqueKey(fromInvInfo, properties.ToArray());
        }

        /// <summary>检查整箱移动</summary>
        /// <param name="invs">库存列表</param>
        /// <param name="fromInvInfo">源库存数据</param>
        private void CheckWholeLpn(List<vinventory> invs, InvKey fromInvInfo)
        {
            // The whole-LPN checks apply only when options were set and IsWholeLpnMove is on; with
            // no options the method does nothing.
            if (options != null && options.IsWholeLpnMove)
            {
                var invQty = invs.Sum(n => n.INV_QTY);
                var availableQty = invs.Sum(n => n.AVAILABLE_QTY);
                // Any quantity that is not available blocks the move: totals of INV_QTY 10 and
                // AVAILABLE_QTY 8 differ, so this throws.
                if (invQty != availableQty)
                {
                    throw new BusinessException(C.R("INV_QTY") + "与" + C.R("AVAILABLE_QTY") + ",不一致");
                }
                var baseRepository = Unity.Resolve<CrudRepositoryBase>();
                // With an empty inventory list both sums are 0 and this SKU list is empty, so the
                // queries below match nothing and the check passes.
                var skuIds = invs.Select(n=>n.SKU_ID).Distinct().ToList();
                int[] stockupStatus = new[]
                {
                    OrderStockupStatus.New,
                    OrderStockupStatus.PartStockup
                };
                string[] replenishmentStatus = new[]
                {
                    ReplenishmentStatus.Conmplete.ToString(),
                    ReplenishmentStatus.Closed.ToString()
                };
                int[] pickStatus = new[]
                {
                    OrderStatus.Cancelled,
                    OrderStatus.Closed,
                    OrderStatus.Shipped
                };
                // A task blocks the move when it is at the source location for one of these SKUs
                // and still open: a stockup detail that is New or PartStockup, a replenishment
                // from that location that is neither Complete nor Closed, or a pick whose order is
                // not Cancelled, Closed or Shipped.
                var checkStockupDetail =
                    baseRepository.GetQueryableByQuery<shipping_stockup_detail>(
                        n => n.LOC == fromInvInfo.LOC && skuIds.Contains(n.SKU_ID) && stockupStatus.Contains(n.STOCKUP_STATUS_SC))
                        .Any();

                var checkReplenishment = baseRepository.GetQueryableByQuery<replenishment>(
                    n => n.FROM_LOC == fromInvInfo.LOC && skuIds.Contains(n.SKU_ID) && !replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC)).Any();

                var checkPick = baseRepository.GetQueryableByQuery<shipping_pick_detail>(
                        n => n.LOC == fromInvInfo.LOC && skuIds.Contains(n.SKU_ID) && !pickStatus.Contains(n.ORDER_STATUS_SC)).Any();

                if (checkStockupDetail || checkReplenishment || checkPick)
                {
                    throw new BusinessException(C.R("LOC") + C.R("SKU_ID") + "有任务占用，无法移动");
                }
            }
        }

        /// <summary>检查序列号管理货品</summary>
        /// <param name="invs">检查的库存</param>
        /// <param name="ownerInfo">货品</param>
        private void CheckSerail(List<vinventory> invs, Model.Models.owner ownerInfo)
        {
        }

        /// <summary>检查转换后状态</summary>
        /// <param name="invs">库存</param>
        private void CheckInv(List<vinventory> invs)
        {
            // An empty inventory list is the failure case, and the message says no inventory was
            // matched.
            if (!invs.Any())
            {
                throw new BusinessException("未匹配到库存");
            }
        }

        /// <summary>调拨单明细分配(尽可能的进行部分分配)</summary>
        /// <param name="invTransferId">调拨单ID</param>
        /// <param name="lineIds">明细ID</param>
        /// <returns>处理结果</returns>
        public List<SyncResult> TransferAllocateAsPossible(string invTransferId, List<decimal> lineIds = null)
        {
            List<SyncResult> processList = new List<SyncResult>();
            using (var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager("InvTransferAllocate", null, null))
            {
                // The expiry of 1800000 is 30 minutes in milliseconds.
                quantumLock.SetExpireTime(1800000);
                quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                // With no line IDs the lock key is the whole transfer; otherwise one key per line
                // is registered. An empty, non-null list registers no line key and, below, does
                // not narrow the detail filter, so every eligible line of the transfer is
                // allocated.
                if (lineIds == null)
                {
                    quantumLock.Init(invTransferId);
                }
                else
                {
                    foreach(decimal lineId in lineIds)
                    {
                        quantumLock.Init(invTransferId, lineId);
                    }
                }
                quantumLock.Lock();
                var transferProc = Unity.Resolve<InvTransferServiceNew>();
                var relatedData = Unity.Resolve<CacheInvTransferRelatedData>();
                var allocateStatus = new List<int>() { InvTransferStatus.New, InvTransferStatus.PartAllocated, InvTransferStatus.PartConfirmed };
                // A line is eligible when its status is New, PartAllocated or PartConfirmed and
                // some quantity is still neither allocated nor confirmed: TRANSFER_QTY 10,
                // allocated 4 and confirmed 3 leaves 3, so the line is taken, while 10, 6 and 4
                // leaves 0, so it is skipped.
                var filter = new DefaultLambdaExpression<inv_transfer_detail>(n => allocateStatus.Contains(n.TRANSFER_STATUS_SC) && n.TRANSFER_QTY - n.TRANSFER_ALLOCATED_QTY - n.TRANSFER_CONFIRM_QTY > (int?)0);
                if (lineIds != null && lineIds.Any())
                {
                    filter.Contains(nameof(inv_transfer_detail.LINE_ID), lineIds);
                }
                // Loads the order, its status rows and only the lines that pass the filter into
                // the cache, which the service reads through SetReleaseData below.
                relatedData.Fill(new List<string>() { invTransferId }, new List<inv_transfer>(), new List<inv_transfer_status>(), new List<inv_transfer_detail>(), null, null, filter.GetExpression(), null);
                relatedData.Register(invTransferId);
                var details = relatedData.GetDetails();
                if (details.Count == 0)
                {
                    // No eligible line means nothing to allocate; the message names the transfer
                    // and any requested line IDs.
                    throw new BusinessException(invTransferId + "," + (lineIds == null ? "" : string.Join(",", lineIds)) + C.R("InvTransferOrderService_00005"));
                }
                var baseRepository = Unity.Resolve<CrudRepositoryBase>();
                var order = relatedData.GetOrder();
                transferProc.SetReleaseData(relatedData);
                transferProc.Init(order);
                // When options were set this is that same object, so changing IsUpdateOrder here
                // also changes the stored options. It stays false through the batches and is set
                // true only for the final header update.
                var transferOptions = options ?? new Inv.InvTransferServiceOptions();
                transferOptions.IsUpdateOrder = false;
                transferProc.SetOptions(transferOptions);
                // Source and target SKUs and locations are both gathered, so the caches hold what
                // either side of a line needs.
                var skuIds = details.Select(n => n.SKU_ID).Union(details.Select(n => n.TO_SKU_ID)).Distinct().ToArray();
                var locIds = details.Select(n => n.FROM_LOC).Union(details.Select(n => n.TO_LOC)).Distinct().ToList();
                //为库存加载做数据准备
                var ownerId = order.OWNER_ID;
                //为明细和LPN加载做数据准备
                var ownerInfo = Unity.Resolve<CacheOwnerInfo>();
                //获取货品信息
                ownerInfo.AddOwners(new[] { order.SKU_OWNER_ID });
                // SKUs and their rules are cached under the order's SKU_OWNER_ID, while the
                // inventory below is filtered by OWNER_ID.
                ownerInfo.AddSkus(order.SKU_OWNER_ID, skuIds);
                ownerInfo.AddSkuRules(order.SKU_OWNER_ID, skuIds);
                // Inventory with a positive AVAILABLE_QTY for these SKUs is loaded once, before
                // the batches, and handed to the service for all of them.
                var invs = baseRepository.GetByQuery<vinventory>
                (n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID) && n.AVAILABLE_QTY > (decimal?)0
                , true, true);
                var cacheLocationData = Unity.Resolve<CacheLocationData>();
                cacheLocationData.RegisterIds(locIds);
                transferProc.SetIsLoadData(true);
                transferProc.SetCacheLocation(cacheLocationData);
                transferProc.SetInvs(invs);
                transferProc.SetOwnerInfo(ownerInfo);
                var lotIds = details.Where(n => !String.IsNullOrEmpty(n.FROM_LOT)).Select(n => n.FROM_LOT).Distinct().ToList();
                var cacheLotAttribute = Unity.Resolve<CacheLotData>();
                cacheLotAttribute.InitNew(lotIds);
                transferProc.SetCacheLotAttribute(cacheLotAttribute);
                // Lines are worked in batches of up to 1000 IDs, so 2,500 lines give batches of
                // 1000, 1000 and 500.
                var buildProcessIds = details.Select(n => n.LINE_ID).ToList();
                int skipColunt = 1000;
                var buildProcess = new BatchProcess<decimal>(buildProcessIds, skipColunt);
                while (!buildProcess.IsProcessEnd)
                {
                    // Commits are held off while a batch is allocated and re-enabled just before
                    // the single commit at the end of the batch. An exception therefore stops the
                    // loop with the earlier batches already committed.
                    UnitOfWorkWrap.ProhibitCommit();
                    var orderLineIds = buildProcess.GetProcessData();
                    // Lines come from the cache, not from the database, so the set of lines is
                    // fixed by the Fill above.
                    var modifyDetailes = relatedData.GetDetails().Where(n => orderLineIds.Contains(n.LINE_ID)).ToList();
                    if (modifyDetailes.Count == 0)
                    {
                        // An empty batch ends the loop instead of calling Allocate with no lines.
                        break;
                    }
                    transferProc.SetDetails(modifyDetailes);
                    transferProc.Allocate();
                    foreach(var modifyDetail in modifyDetailes)
                    {
                        // Each line of a finished batch is reported as successful; failures are
                        // thrown rather than collected here.
                        processList.Add(new SyncResult 
                        {
                            IS_OK = "Y",
                            DATA_ID = modifyDetail.TRANSFER_ID,
                            DATA_LINE_ID = modifyDetail.LINE_ID.ToString()
                        });
                    }
                    UnitOfWorkWrap.ResetCommit();
                    UnitOfWorkWrap.Commit();
                }
                // A processed quantity of 0 leaves the header untouched.
                var processQty = transferProc.GetProcessQty();
                if (processQty > 0)
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // Every line of the transfer is reloaded, not only the allocated ones, so the
                    // header update sees each line as committed by the batches.
                    details = baseRepository.GetByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == invTransferId, true);
                    transferProc.SetDetails(details);
                    transferOptions.IsUpdateOrder = true;
                    transferProc.SetOptions(transferOptions);
                    transferProc.UpdateOrderAllocate(processQty);
                    UnitOfWorkWrap.ResetCommit();
                    UnitOfWorkWrap.Commit();
                }
            }
            return processList;
        }

        public List<SyncResult> CancelTransferAllocateAsPossible(string invTransferId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            List<SyncResult> processList = new List<SyncResult>();
            using (var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager("InvTransferAllocate", null, null))
            {
                // Same lock name and the same 30-minute expiry as allocation.
                quantumLock.SetExpireTime(1800000);
                quantumLock.SetWhId(CommonMethod.GetWhGid(Unity));
                if (lineIds == null)
                {
                    quantumLock.Init(invTransferId);
                }
                else
                {
                    foreach (decimal lineId in lineIds)
                    {
                        quantumLock.Init(invTransferId, lineId);
                    }
                }
                quantumLock.Lock();
                var transferProc = Unity.Resolve<InvTransferServiceNew>();
                var relatedData = Unity.Resolve<CacheInvTransferRelatedData>();
                // Only lines with allocated quantity can be released. Line IDs narrow both the
                // lines and the picks, while pick GUIDs narrow the picks alone.
                var filter = new DefaultLambdaExpression<inv_transfer_detail>(n => n.TRANSFER_ALLOCATED_QTY >(int?)0);
                var pickFilter = new DefaultLambdaExpression<inv_transfer_pick_detail>();
                if (lineIds != null && lineIds.Any())
                {
                    filter.Contains(nameof(inv_transfer_detail.LINE_ID), lineIds);
                    pickFilter.Contains(nameof(inv_transfer_pick_detail.LINE_ID), lineIds);
                }
                if (pickIds != null && pickIds.Any())
                {
                    pickFilter.Contains(nameof(inv_transfer_pick_detail.GUID), pickIds);
                }
                // This first load supplies the order and status rows and shows whether anything
                // can be released; each batch below reloads its own lines and picks.
                relatedData.Fill(new List<string>() { invTransferId}, new List<inv_transfer>(), new List<inv_transfer_status>(), new List<inv_transfer_detail>(), new List<inv_transfer_pick_detail>(), null, filter.GetExpression(), pickFilter.GetExpression());
                relatedData.Register(invTransferId);
                var details = relatedData.GetDetails();
                if (details.Count == 0)
                {
                    throw new BusinessException(invTransferId + "," + (lineIds == null ? "" : string.Join(",", lineIds)) + C.R("InvTransferOrderService_00005"));
                }
                // These locals are resolved from the container and hide the members of the same
                // names, so the commit calls in this method go through the resolved wrap.
                var UnitOfWorkWrap = Unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
                UnitOfWork<scmwmsContext> UnitOfWork = Unity.Resolve<UnitOfWork<scmwmsContext>>();
                // Unlike allocation and confirmation, cancel runs with IsUpdateOrder true from the
                // start, so no separate header update follows the loop.
                transferProc.SetOptions(new Inv.InvTransferServiceOptions { IsUpdateOrder = true });
                // Commits are held off once, before the loop, not per batch.
                UnitOfWorkWrap.ProhibitCommit();
                var lineIdList = details.Select(n => n.LINE_ID).ToList();
                //按1000（可以修改）条后分批次零散释放
                int skipCount = 1000;
                // pickIdList is never null, so the expression below can call Contains on it; a
                // null or empty pickIds turns the GUID filter off.
                bool isNullPickIdsFilter = pickIds == null || pickIds.Count == 0;
                var pickIdList = pickIds ?? new List<string>();
                var batchRelease = new BatchProcess<decimal>(lineIdList, skipCount);
                while (!batchRelease.IsProcessEnd)
                {
                    var orderLineIds = batchRelease.GetProcessData();
                    // Details and picks for only this batch of line IDs are reloaded into the
                    // cache before each release. Like the first Fill, this reload applies the
                    // allocated-quantity and pick-ID filters.
                    relatedData.Fill(new List<string>() { invTransferId },
                        null, null,
                        new List<inv_transfer_detail>(), new List<inv_transfer_pick_detail>(), null,
                        n => orderLineIds.Contains(n.LINE_ID) && n.TRANSFER_ALLOCATED_QTY > (int?)0,
                        n => orderLineIds.Contains(n.LINE_ID) && (isNullPickIdsFilter || pickIdList.Contains(n.GUID)));
                    relatedData.Register(invTransferId);
                    var order = relatedData.GetOrder();
                    // Init runs with the reloaded order before the empty-batch check.
                    transferProc.Init(order);
                    var modifyDetails = relatedData.GetDetails();
                    if (modifyDetails.Count == 0)
                    {
                        break;
                    }
                    var skuIds = modifyDetails.Select(n => n.SKU_ID).Distinct().ToArray();
                    // Lots, lot attributes and locations are loaded only when an order was found.
                    if (relatedData.GetOrder() != null)
                    {
                        relatedData.FillInvLot(new List<inv_lot>());
                        relatedData.FillLotAttri(new List<lot_attribute>());
                        relatedData.FillLocation(new List<Model.Models.location>());
                    }
                    transferProc.SetReleaseData(relatedData);
                    transferProc.SetProcessData(relatedData.GetPicks());
                    // Each batch runs inside AppServiceCommon.Commit, which is given a newly
                    // resolved InvTransferAppService. A failing batch is caught, the wrap is reset
                    // and an N result carrying the message is added, and the loop then goes on
                    // with the next batch.
                    AppServiceCommon.Commit(() =>
                    {
                        try
                        {
                            transferProc.CancelAllocate();
                            // There is one result per batch, carrying only the transfer ID and no
                            // line ID.
                            processList.Add(new SyncResult
                            {
                                IS_OK = "Y",
                                DATA_ID = invTransferId
                            });
                            // After a successful release the event log is sent on a background
                            // task that uses its own container.
                            new TaskContextWithWh(Unity).RunAsync((taskUnity) =>
                            {
                                taskUnity.Resolve<MessageTool>().SendEventLog(taskUnity);
                            });
                        }
                        catch(Exception ex)
                        {
                            UnitOfWorkWrap.Reset();
                            processList.Add(new SyncResult
                            {
                                IS_OK = "N",
                                DATA_ID = invTransferId,
                                ERROR_MSG = ex.Message
                            });
                        }
                    }, Unity.Resolve<InvTransferAppService>());
                }
            }
            return processList;
        }

        public List<SyncResult> TransferConfirmAsPossible(string invTransferId, List<decimal> lineIds = null, List<string> pickIds = null)
        {
            List<SyncResult> processList = new List<SyncResult>();
            // Services here come from the container that UnityTool returns, not from the Unity
            // member, while the commits below go through the inherited UnitOfWorkWrap.
            var unity = UnityTool.GetUnityContainer();
            using (var quantumLock = QuantumLockManagerProxy.GetQuantumLockManager("InvTransferConfirm", null, null))
            {
                quantumLock.SetExpireTime(1800000);
                quantumLock.SetWhId(CommonMethod.GetWhGid(unity));
                var baseRepository = unity.Resolve<CrudRepositoryBase>();
                if (lineIds == null)
                {
                    quantumLock.Init(invTransferId);
                }
                else
                {
                    foreach (decimal lineId in lineIds)
                    {
                        quantumLock.Init(invTransferId, lineId);
                    }
                }
                quantumLock.Lock();
                DTO_LOGIN_USER_INFO op = UserContext.GetLoginUser();
                // The pre-confirm event log is sent once, after the lock is held and before
                // anything is loaded; it carries the warehouse, transfer, lines, picks and
                // operator.
                SendPreStandardBeginEventLog(unity, new { WH_ID = CommonMethod.GetWhGid(unity), TRANSFER_ID = invTransferId, LINE_IDS = lineIds, PICK_IDS = pickIds, OP = op.UserID }, StandardPreEventCode.INV_PRE_TRANSFER_CONFIRM);
                var transferProc = unity.Resolve<InvTransferServiceNew>();
                var relatedData = unity.Resolve<CacheInvTransferRelatedData>();
                // These are the same filters as in cancel allocation: lines with allocated
                // quantity, and picks narrowed by line IDs and by pick GUIDs.
                var filter = new DefaultLambdaExpression<inv_transfer_detail>(n => n.TRANSFER_ALLOCATED_QTY > (int?)0);
                var pickFilter = new DefaultLambdaExpression<inv_transfer_pick_detail>();
                if (lineIds != null && lineIds.Any())
                {
                    filter.Contains(nameof(inv_transfer_detail.LINE_ID), lineIds);
                    pickFilter.Contains(nameof(inv_transfer_pick_detail.LINE_ID), lineIds);
                }
                if (pickIds != null && pickIds.Any())
                {
                    pickFilter.Contains(nameof(inv_transfer_pick_detail.GUID), pickIds);
                }
                relatedData.Fill(new List<string>() { invTransferId }, new List<inv_transfer>(), new List<inv_transfer_status>(), new List<inv_transfer_detail>(), new List<inv_transfer_pick_detail>(), null, filter.GetExpression(), pickFilter.GetExpression());
                relatedData.Register(invTransferId);
                var details = relatedData.GetDetails();
                if (details.Count == 0)
                {
                    throw new BusinessException(invTransferId + "," + (lineIds == null ? "" : string.Join(",", lineIds)) + C.R("InvTransferOrderService_00005"));
                }
                var pickPickDetailLst = relatedData.GetPicks();
                var order = relatedData.GetOrder();
                var ownerId = order.OWNER_ID;
                transferProc.SetReleaseData(relatedData);
                transferProc.Init(order);
                // IsUpdateOrder stays false through the batches and is set true only for the final
                // header update.
                var confirmOptions = new Inv.InvTransferServiceOptions { IsUpdateOrder = false };
                transferProc.SetOptions(confirmOptions);

                // Source and target SKUs both feed the SKU cache and the lot attribute queries,
                // but locations come only from the picks' TO_LOC.
                string[] skuIds = details.Select(n => n.SKU_ID).Union(details.Select(n => n.TO_SKU_ID)).Distinct().ToArray();
                var locIds = pickPickDetailLst.Select(n => n.TO_LOC).Distinct().ToList();
                //为明细和LPN加载做数据准备
                var ownerInfo = unity.Resolve<CacheOwnerInfo>();
                // Lot and key lot IDs are taken from the picks, so the lot caches cover exactly
                // what the loaded picks use.
                var lotIds = pickPickDetailLst.Select(n => n.LOT).Distinct().ToList();
                var keyLotIds = pickPickDetailLst.Select(n => n.KEY_LOT).Distinct().ToList();
                //获取货品信息
                ownerInfo.AddOwners(new[] { order.SKU_OWNER_ID });
                ownerInfo.AddSkus(order.SKU_OWNER_ID, skuIds);
                ownerInfo.AddSkuRules(order.SKU_OWNER_ID, skuIds);
                // Lot template details are cached for every SKU now held under the SKU owner.
                ownerInfo.AddLotTemplateDetails(ownerInfo.GetSkus(order.SKU_OWNER_ID).Select(n => n.LOT_TEMPLATE_ID).Distinct().ToArray());

                var cacheLocationData = unity.Resolve<CacheLocationData>();
                var cacheLotAttribute = unity.Resolve<CacheLotData>();
                var cacheKeyLotAttribute = unity.Resolve<CacheKeyLotData>();
                cacheLocationData.RegisterIds(locIds);
                transferProc.SetIsLoadData(true);
                transferProc.SetCacheLocation(cacheLocationData);
                cacheLotAttribute.InitNew(lotIds);
                transferProc.SetOwnerInfo(ownerInfo);
                cacheKeyLotAttribute.InitNew(keyLotIds);
                transferProc.SetCacheLotAttribute(cacheLotAttribute);
                transferProc.SetCacheKeyLotAttribute(cacheKeyLotAttribute);

                // Lot and key lot attributes for the owner and these SKUs are read once and shared
                // by all batches.
                var lotAttributes = baseRepository.GetByQuery<lot_attribute>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID),true, true);
                var lotKeyAttributes = baseRepository.GetByQuery<lot_key_attribute>(n => n.OWNER_ID == ownerId && skuIds.Contains(n.SKU_ID), true, true);
                transferProc.SetSkuKeyLotAttribute(lotKeyAttributes);
                transferProc.SetSkuLotAttribute(lotAttributes);


                var buildProcessIds = details.Select(n => n.LINE_ID).ToList();
                // Confirmation uses batches of 100 lines, smaller than allocation's 1000.
                int skipColunt = 100;
                var buildProcess = new BatchProcess<decimal>(buildProcessIds, skipColunt);
                while (!buildProcess.IsProcessEnd)
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    var orderLineIds = buildProcess.GetProcessData();
                    // The first batch replaces a null or empty pickIds with an empty list, and
                    // later batches compute the same true flag, so picks are then filtered by line
                    // only.
                    bool isNullPickIdsFilter = pickIds == null || pickIds.Count == 0;
                    if (isNullPickIdsFilter)
                    {
                        pickIds = new List<string>();
                    }
                    var modifyDetailes = relatedData.GetDetails().Where(n => orderLineIds.Contains(n.LINE_ID)).ToList();
                    // Picks come from the cache for this batch's lines, further narrowed by GUID
                    // when pick IDs were given.
                    var pickDetials = relatedData.GetPicks().Where(n => orderLineIds.Contains(n.LINE_ID) && (isNullPickIdsFilter || pickIds.Contains(n.GUID))).ToList();
                    if (modifyDetailes.Count == 0)
                    {
                        break;
                    }
                    transferProc.SetDetails(modifyDetailes);
                    transferProc.SetProcessData(pickDetials);
                    transferProc.Confirm();
                    foreach (var modifyDetail in modifyDetailes)
                    {
                        processList.Add(new SyncResult
                        {
                            IS_OK = "Y",
                            DATA_ID = modifyDetail.TRANSFER_ID,
                            DATA_LINE_ID = modifyDetail.LINE_ID.ToString()
                        });
                    }
                    UnitOfWorkWrap.ResetCommit();
                    UnitOfWorkWrap.Commit();
                }
                var processQty = transferProc.GetProcessQty();
                if (processQty > 0)
                {
                    UnitOfWorkWrap.ProhibitCommit();
                    // After all batches the header is updated once, from every line of the
                    // transfer reloaded from the database.
                    details = baseRepository.GetByQuery<inv_transfer_detail>(n => n.TRANSFER_ID == invTransferId, true);
                    transferProc.SetDetails(details);
                    confirmOptions.IsUpdateOrder = true;
                    transferProc.SetOptions(confirmOptions);
                    transferProc.UpdateOrderConfirm(processQty);
                    UnitOfWorkWrap.ResetCommit();
                    // The change message below names only SKUs whose FROM_SKU_PROPERTY differs
                    // from TO_SKU_PROPERTY, yet it carries every line of the transfer.
                    UnitOfWorkWrap.Commit();
                    //判断SkuProperty和ToSkuProperty的属性变化才需要发送消息
                    SCM.WMS7.Service.Common.CommonMethod.SendInvChangeMessage(
                        details.Where(d => d.FROM_SKU_PROPERTY != d.TO_SKU_PROPERTY)
                            .Select(d => d.SKU_ID).Distinct().ToList(), "InvTransfer", details.Select(d => (object)d).ToList());
                }
                // Still inside the lock, the OMS and confirm messages are sent whether or not any
                // quantity was processed; SetData receives the cached order and 0.
                var transferServices = unity.Resolve<InvTransferService>();
                transferServices.SetData(relatedData.GetOrder(), 0);
                transferServices.SendOMSMessage();

                transferServices.SendConfirmMessage();
            }
            return processList;
        }
    }
}
