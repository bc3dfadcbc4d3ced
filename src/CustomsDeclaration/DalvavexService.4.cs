using FunctionStatusProxyService;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Jobs;
using Autofac;
using AutoMapper;
using Dapper;
using Newtonsoft.Json;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.Framework.Core.Assertion;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extentions;
using SCM.Contract.RoleManage;
using SCM.Contract.WMS7;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.CustomsDeclaration.SELVOZA.INV;
using SCM.WMS7.DTO.CustomsDeclaration.DataAnalysis;
using SCM.WMS7.DTO.CustomsDeclaration.DALVAVEX;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ReceiveHandling;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.Models.TT.DALVAVEX;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CrossDocking;
using SCM.WMS7.Service.Common.CrossDocking.CrossTaskService;
using SCM.WMS7.Service.Common.CrossDocking.TaskService;
using SCM.WMS7.Service.Common.DBExecutor;
using SCM.WMS7.Service.Common.Inventorys;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.BuildOrder;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.BuildOrder.Config;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.BuildOrder.Implement;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.LoadOrder;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Process;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Process.Allocation;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.Process.ReceiptOrder;
using SCM.WMS7.Service.Common.Processor.ReceiptProcessor;
using SCM.WMS7.Service.Common.Processor.ReceiptProcessor.ReceiptLpns;
using SCM.WMS7.Service.Common.ReceiptProcess;
using SCM.WMS7.Service.Common.ResloveLPN;
using SCM.WMS7.Service.Common.ResloveSN;
using SCM.WMS7.Service.Common.TaskCross;
using SCM.WMS7.Service.Common.TaskStuxProcess;
using SCM.WMS7.Service.Common.VasOrder;
using SCM.WMS7.Service.Common.WaveAllocationTask;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex.InvMove;
using SCM.WMS7.Service.CustomsDeclaration.Dalvavex.Palletized;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.InvAging;
using SCM.WMS7.Service.OutboundAllocate.BulkPick;
using SCM.WMS7.Service.OutboundAllocate.BulkPick.Process;
using SCM.WMS7.Service.OutboundAllocate.PickTask.Kanban.BC;
using SCM.WMS7.Service.OutboundAllocate.WCS;
using SCM.WMS7.Service.Process;
using SCM.WMS7.Service.Process.CheckProcess;
using System;
using System.Collections.Generic;
using System.Linq;
using static FunctionStatusProxyService.QuantumLockManagerProxy;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class DalvavexService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IDalvavexService
    {
        public void CheckLoadOrderShippedComplete(string loadId)
        {
             // The caller passes the external order ID and it is swapped for the internal LOAD_ID
             // here. An unknown ID becomes null and goes on to Register and the existence check.
             loadId= _repo.Get<load_order>(n => n.EXTERNAL_ORDER_ID == loadId)?.LOAD_ID;
            var cacheLoadOrderRelatedData = _unity.Resolve<CacheLoadOrderRelatedData>();
            cacheLoadOrderRelatedData.Register(loadId);
            var order = cacheLoadOrderRelatedData.GetOrder();
            order.CheckExists(Tips.LOAD_ID_NOT_EXITS);
            var orderIds = cacheLoadOrderRelatedData.GetDetails().Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
            CheckShippingOrderShippedComplete(orderIds);
        }

        public void CheckShippingOrderShippedComplete(List<string> orderIds)
        {
            var repoData = _repo.GetQueryableByQuery<shipping_order>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).Select(s => new { s.SHIPPING_ORDER_ID, s.ORDER_STATUS_SC }).Distinct().ToList();
            // Order IDs with no shipping_order row are ignored. An empty or fully unmatched list
            // passes without error.
            if (repoData.Any())
            {
                if (!repoData.All(a => a.ORDER_STATUS_SC == OrderStatus.Shipped))
                {
                    // The message lists every order ID that is not yet in Shipped status, each
                    // once, joined by commas.
                    throw new BusinessException($"出库单:{string.Join(",", repoData.Where(a => a.ORDER_STATUS_SC != OrderStatus.Shipped).Select(s => s.SHIPPING_ORDER_ID).Distinct().ToArray())},未发货完成");
                }
            }
        }

        public void LoadOrderShipped(string loadId)
        {
            using (var lockManager = GetQuantumLockManager(QuantumLockManagerProxy.LockKey.LoadShiped, loadId))
            {
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                _unitOfWorkWrap.ProhibitCommit();
                loadId = _repo.Get<load_order>(n => n.EXTERNAL_ORDER_ID == loadId)?.LOAD_ID;
                var processor = _unity.Resolve<LoadOrderProcessors>();
                var shippingSrv = _unity.Resolve<ShippingAppService>();
                var cacheLoadOrderRelatedData = _unity.Resolve<CacheLoadOrderRelatedData>();
                cacheLoadOrderRelatedData.Register(loadId);
                var order = cacheLoadOrderRelatedData.GetOrder();
                order.CheckExists(Tips.LOAD_ID_NOT_EXITS);
                var orderIds = cacheLoadOrderRelatedData.GetDetails().Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                //检出出库单是否未发货完成                   
                CheckShippingOrderShippedComplete(orderIds);

                processor.Init(loadId);
                // The load order is moved to Load status and saved before the shipping orders are
                // processed.
                processor.SetProcessStatus(LoadOrderStatus.Load);
                processor.UpdateLoadOrderStatus();

                //部分复核->已复核 的出库单
                processor.SetShipedShippingOrderIds(orderIds);
                processor.Shipping();

                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();

                //发货发送邮件(异步)
                new TaskContextWithWh(_unity).RunAsync(taskUnity =>
                {
                    var messageTool = taskUnity.Resolve<Tools.MessageTool>();
                    messageTool.SendEventLog(taskUnity, null);
                });
            }
        }

        /// <summary>
        /// 出库单细单换货（换货汉字维护）
        /// </summary>
        public void SkuReplacePrcocess(string shippingOrderId,decimal lineId)
        {
            // The lock is per order line with one retry. The swap runs in one commit, so a failure
            // leaves the line unchanged.
            using (var lockManager = GetQuantumLockManager(QuantumLockManagerProxy.LockKey.SkuReplacePrcocess, shippingOrderId, lineId, LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                _unitOfWorkWrap.ProhibitCommit();
                var process = _unity.Resolve<SkuReplacePrcocess>();
                process.Init(shippingOrderId, lineId);
                process.Execute();
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }
        }

        /// <summary>
        /// 入库单细单换货（换货汉字维护）
        /// </summary>
        public void ReceiptSkuReplacePrcocess(string receiptId, decimal lineId)
        {
            // The lock is per receipt line with one retry. The swap is committed in one step after
            // Execute succeeds.
            using (var lockManager = GetQuantumLockManager(QuantumLockManagerProxy.LockKey.ReceiptSkuReplacePrcocess, receiptId, lineId, LockCondition.RetryOneTimes))
            {
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                _unitOfWorkWrap.ProhibitCommit();
                var process = _unity.Resolve<ReceiptSkuReplacePrcocess>();
                process.Init(receiptId, lineId);
                process.Execute();
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }
        }
        

        public void AutoPalletized(AutoPalletizedRequestDTO param)
        {
            // This lock has no business key, so at most one auto-palletize run holds it per
            // warehouse. Commit is not suppressed here, so the service commits on its own.
            using (var lockManager = GetQuantumLockManager("dalvavex-AutoPalletized", null))
            {
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                var srv = _unity.Resolve<AutoPalletizedService>();
                srv.SetRequest(param);
                srv.Execute();
            }
        }

#if CANNOT_COMPILE // never called; ChangeReceiptLpnSkuProcess.Execute (the order of its cancel/palletize/receive steps and the data they take) is written nowhere in the tree
        /// <summary>
        /// 转换入库单sku
        /// </summary>
        public void ChangeReceiptLpnSku(ChangeSkuEditDTO dto)
        {
            // A single lock object is reused. It is re-initialised per receipt ID so that both the
            // source and the target receipt are locked, source first, before the process runs.
            using (var lockManager = GetQuantumLockManager("dalvavex-ChangeReceiptLpnSku", null))
            {
                lockManager.SetWhId(_unity.GetWhGid());
                var lockIds = new List<string>();
                lockIds.Add(dto.FROM_RECEIPT_ID);
                lockIds.Add(dto.TO_RECEIPT_ID);
                foreach (var lockId in lockIds)
                {
                    lockManager.Init(lockId, null, LockCondition.RetyThreeTimes);
                    lockManager.Lock();
                }
                var process = _unity.Resolve<ChangeReceiptLpnSkuProcess>();
                process.Init(dto);
                process.Execute();
            }
        }
#endif

        /// <summary>
        /// 转换库房转移单sku
        /// </summary>
        public void CreateInvMoveDetail(string moveId, List<string> lpnIds, InvKeyDTO invKey)
        {
            using (var lockManager = GetQuantumLockManager("dalvavex-CreateInvMoveDetail", moveId, null, LockCondition.RetyThreeTimes))
            {
                // 10 minutes is 600,000 ms. This lets the lock outlive the default while details
                // are generated and inserted.
                lockManager.SetExpireTime((int)TimeSpan.FromMinutes(10).TotalMilliseconds);
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                _unitOfWorkWrap.ProhibitCommit();
                var process = _unity.Resolve<GenerateLpnMoveDetailProcess>();
                process.Init(moveId, lpnIds, invKey);
                var addMoveDetailAfterProcess = _unity.Resolve<AddMoveDetailAfterProcess>();
                addMoveDetailAfterProcess.Init(moveId);

                var mvSrv = _unity.Resolve<InvMoveServiceNew>();
                mvSrv.Init(moveId);

                mvSrv.CreateDetails(process.GetProcessData());
                addMoveDetailAfterProcess.Exceute(mvSrv.InsertDetails);
                _unitOfWorkWrap.ResetCommit();
                _unitOfWorkWrap.Commit();
            }

        }


        /// <summary>
        /// 人工分配转换 转库房
        /// </summary>
        public void ManualAllocateAndConfirm(string moveId, List<decimal> lineIds, InvKeyDTO invKey)
        {
            using (var lockManager = GetQuantumLockManager("dalvavex-ManualAllocateAndConfirm", moveId, null, LockCondition.RetyThreeTimes))
            {
                lockManager.SetExpireTime((int)TimeSpan.FromMinutes(10).TotalMilliseconds);
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                var inventoryProcess = _unity.Resolve<GetInventoryProcess>();
                inventoryProcess.Init(moveId, lineIds);

                var lpnMoveProcess = _unity.Resolve<AdditionalLpnMoveProcess>();
                lpnMoveProcess.Init(moveId, lineIds);
                var invMoveAppService = _unity.Resolve<InvMoveAppService>();
                invMoveAppService.SetBuildInventoryProcess(inventoryProcess);
                // Passing the prepared inventory process makes the app service use it to build the
                // inventory for these move lines.
                invMoveAppService.ManualAllocateAndConfirm(moveId, lineIds, null, invKey);
            }
        }


        /// <summary>
		/// 添加lpn
		/// </summary>
		private List<string> AddLpn(string produceLine, string lpnType, int count)
        {
            // One number is drawn per requested LPN, so count 3 yields three new LPN_IDs. Each one
            // starts with INV_QTY 0 and STATUS "OK".
            var lpnId = _unity.Resolve<NextNumGenService>().GenNextNumStr("LPN_ID", count, _unity);
            List<lpn> lpns = new List<lpn>();
            foreach (var item in lpnId)
            {
                var lpn = new lpn { LPN_ID = item, STATUS = "OK", INV_QTY = 0, LPN_TYPE_SC = lpnType, LPN_UDF9 = produceLine };
                AutoFillModelData(lpn);
                lpns.Add(lpn);
            }
            _unitofWork.DataContext.lpns.AddRange(lpns);
            // This commits straight away, without the ProhibitCommit wrapping used by the locked
            // operations above.
            _unitofWork.Commit(true);
            return lpns.Select(x => x.LPN_ID).ToList();
        }


        /// <summary>
        /// 查询编辑库存转移单
        /// </summary>
        public InvMoveEditDTO GetInvAreaMoveEdit(string moveId)
        {
            var dbData = _repo.GetByID<inv_move>(moveId);
            return Mapper.Map<InvMoveEditDTO>(dbData);
        }

        /// <summary>
        /// 查询计划细单
        /// </summary>
        public List<InvMovePlanDetailQueryDTO> SearchMovePlanDetail(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            return Mapper.Map<List<InvMovePlanDetailQueryDTO>>(_repo.GetByPage<inv_move_plan_detail>(search, ""));
        }


        /// <summary>
        /// 新建计划细单
        /// </summary>
        private void AddInvAreaMovePlan(InvMoveDetailEditDTO detail)
        {
            SetSkuName(detail);
            inv_move_plan_detail db = new inv_move_plan_detail()
            {
                GUID = Guid.NewGuid().ToString("N"),
                MOVE_ID = detail.MOVE_ID,
                SKU_ID=detail.SKU_ID,
                SKU_NAME = detail.SKU_NAME,
                PLAN_MOVE_QTY = detail.MOVE_QTY,
            };
             _repo.Insert(db);
            _unitofWork.Commit(true);
        }



        /// <summary>
        /// 检查转移计划货品是否已存在
        /// </summary>
        private void CheckSkuExist(InvMoveDetailEditDTO detail)
        {           
            // One plan row is allowed per SKU within a move.
            var dbData = _repo.GetQueryableByQuery<inv_move_plan_detail>(x =>x.MOVE_ID == detail.MOVE_ID && x.SKU_ID == detail.SKU_ID);
            if (!string.IsNullOrEmpty(detail.MOVED_UDF1))
            {
                // When editing, the row's own GUID is excluded, so re-saving a plan with an
                // unchanged SKU does not count as a duplicate.
                dbData = dbData.Where(x => x.GUID != detail.MOVED_UDF1);
            }
            if (dbData.Any())
            {
                throw new BusinessException($"库房转移单{detail.MOVE_ID}已存在转移计划货品{detail.SKU_ID}");
            }
        }

        /// <summary>
        /// 删除库存转移单转移计划
        /// </summary>
        public void DeleteInvAreaMovePlan(List<string> guidList)
        {
            // Nothing happens for an empty GUID list, or when none of the GUIDs match a plan row.
            if(StringHelper.IsEmpty(guidList))
            {
                return;
            }
            var delList = _repo.GetByQuery<inv_move_plan_detail>(x => guidList.Contains(x.GUID));
            if(StringHelper.IsEmpty(delList))
            {
                return;
            }
            // The move owning the first matched row decides for the whole batch. Deletion is
            // allowed only while that move is New.
            var header = _repo.GetByID<inv_move>(delList.FirstOrDefault().MOVE_ID);
            if (header.MOVE_STATUS_SC != CommonStatus.New)
            {
                throw new BusinessException($"库房转移单{header.MOVE_ID}非开放状态，不能删除明计划细");
            }
            _repo.BatchDelete<inv_move_plan_detail>(x => guidList.Contains(x.GUID));
            _unitofWork.Commit(true);
        }

#if CANNOT_COMPILE // never called; OutboundInfoService.SplitAndClose is written nowhere (how a PartShipped order is split is shown nowhere)
        /// <summary>
        /// 整单分配并切割
        /// </summary>
        public void ShippingWholeOrderAndSplit(string shippingOrderId)
        {
            var shippingAppService = _unity.Resolve<ShippingAppService>();
            shippingAppService.ShippingWholeOrder(new List<string> { shippingOrderId });
            //部分分配 切单
            if (_repo.GetByQuery<shipping_order>(x => x.SHIPPING_ORDER_ID == shippingOrderId && x.ORDER_STATUS_SC == OrderStatus.PartShipped).Any())
            {
                var outService = _unity.Resolve<OutboundInfoService>();
                outService.SplitAndClose(new List<string> { shippingOrderId });
            }
        }
#endif

        /// <summary>
        /// 新增入库单明細
        /// </summary>
        public List<string> AddReceiptLpnDetail(string receiptId, int count, string skuId)
        {
            // The lock is keyed on both the receipt and the SKU, with one retry. Palletizing other
            // SKUs on the same receipt therefore goes through the same lock key set.
            using (var lockManager = GetQuantumLockManager(QuantumLockManagerProxy.LockKey.Receiving, receiptId, null, LockCondition.RetryOneTimes, skuId))
            {
                lockManager.SetWhId(_unity.GetWhGid());
                lockManager.Lock();
                var service = _unity.Resolve<ReceiptPalletizedAppService>();
                var addLpnProcess = _unity.Resolve<GenerateNewReceiptLpnDetailProcess>();
                var additionalProcess = _unity.Resolve<AdditionalPalletizedProcess>();
                addLpnProcess.Init(receiptId, count, skuId);
                service.SetGenerateProcess(addLpnProcess);
                service.SetAdditionalProcess(additionalProcess);
                service.ManualPalletized(receiptId);
                // This returns the key IDs gathered by the additional process during
                // ManualPalletized.
                return additionalProcess.GetKeyIds();
            }
        }

        /// <summary>
        /// 新建明细并一键码托入LPN
        /// </summary>
        public void CreateDetailAndOneClickPalletized(CreateReceiptDTO dto)
        {
            var cacheData = _unity.Resolve<CacheReceiptRelatedData>();
            var service = _unity.Resolve<ReceiptPalletizedAppService>();
            var addLpnProcess = _unity.Resolve<GenerateProduceReceiptProcess>();
            //创建入库单
            addLpnProcess.SetData(dto);
            addLpnProcess.SetCacheReceiptRelatedData(cacheData);
            service.SetGenerateReceiptProcess(addLpnProcess);
            // The shipping order is not synced. Detail changes are tracked, and the receipt status
            // check is skipped.
            ReceiptOptions receiptOptions = new ReceiptOptions() { SyncUpdateOrder = false, TrackDetail = true, IsIgnoreStatusCheck = true };
            // The key is the owner and SKU joined by a dash, for example OWN1-SKU9.
            service.CreateDetailAndOneClickPalletized($"{dto.OWNER_ID}-{dto.SKU_ID}", cacheData, receiptOptions);
        }
    }
}
