/*
 * Inventory move application service. It holds swappable processing steps, checks inventory before
 * a move, runs the lines of a move order in batches under a per-order lock, and fills move DTOs
 * with default mode, type and reason codes. The setter methods plug the steps into private or
 * protected fields, so they must be called before any flow that uses them. MoveProcessAsPossible
 * locks the move id, records a description in the cache and fetches the line ids. It then calls
 * InitProcess and either BatchProcessWholeOrder or BatchProcess, and calls UpdateMove only when
 * the batches report a positive total quantity.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.DTO.Additional;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.ViewModel;
using SCM.WMS7.Inv.EFEx;
using SCM.WMS7.Model.Entity;
using SCM.WMS7.Model.Enums;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Dal.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.GenerateInvMovePickProcess;
using SCM.WMS7.Service.Common.Processor.InvMove;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor.InvMove;
using SCM.WMS7.Service.Common.Tools;
using SCM.WMS7.Service.Inv;
using FunctionStatusProxyService;

using Quantum.Framework;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.Redis;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ExtensionForClass;
using Quantum.FrameWorkCore.ExtensionForClass.XElementExtend;
using Quantum.FrameWorkCore.ExtensionForDateTime;
using Quantum.FrameWorkCore.ExtensionForPrimitiveType;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;


namespace SCM.WMS7.Service.Common.ApplicationService
{
    public partial class InvMoveAppService : AppServiceBase
    {
        private IGeneratePickProcess generateProcess; //生成移位单据

        private IDataProcessor<inv_move_pick_detail> additionalProcess;//附加执行流程

        private IAssignInv buildInventoryProcess;//生成库存流程

        private ICommandProcessor preInvMoveProcess;//生成移库单前置执行流程

        /// <summary>
        /// 库存前置处理过程
        /// </summary>
        protected ICommandProcessor<List<vinventory>> vinvPreProcess;

        /// <summary>
        /// The two SetGenerateProcess overloads below differ only by parameter type: an
        /// IGeneratePickProcess argument fills generateProcess, an IGenerateInvMoveProcess argument
        /// fills this field.
        /// </summary>
        private IGenerateInvMoveProcess generateInvMoveProcess;//生成移位单据

        /// <summary>
        /// Stores the step in the protected field, so derived classes can read it as well.
        /// </summary>
        public void SetPreProcess(ICommandProcessor<List<vinventory>> preProcess)
        {
            this.vinvPreProcess = preProcess;
        }

        public void SetInvMovePreProcess(ICommandProcessor preProcess)
        {
            this.preInvMoveProcess = preProcess;
        }

        public void SetGenerateProcess(IGeneratePickProcess generateProcess)
        {
            this.generateProcess = generateProcess;
        }

        public void SetGenerateProcess(IGenerateInvMoveProcess generateProcess)
        {
            this.generateInvMoveProcess = generateProcess;
        }

        public void SetAdditionalProcess(IDataProcessor<inv_move_pick_detail> additionalProcess)
        {
            this.additionalProcess = additionalProcess;
        }

        public void SetBuildInventoryProcess(IAssignInv buildInventoryProcess)
        {
            this.buildInventoryProcess = buildInventoryProcess;
        }

        /// <summary>
        /// All pluggable steps stay null until their setters are called; the constructor only
        /// passes its arguments to the base class.
        /// </summary>
        public InvMoveAppService(IWmsWorkContext unity,
                                 UnitOfWork<scmwmsContext> unitOfWork,
                                 UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap) : base(unity, unitOfWork, unitOfWorkWrap)
        { }


        /// <summary>
        /// The field list comes from reflection over every public property of InvKey, so adding a
        /// property to InvKey changes every key this method produces.
        /// </summary>
        private string BuildInvUniqueKey(InvKey fromInvInfo)
        {
            var fields = typeof(InvKey).GetProperties().Select(n => n.Name).ToList();
            return CommonMethod.GenerateUniqueKey(fromInvInfo, fields.ToArray());
        }

        private void CheckWholeLpn(List<vinventory> invs, InvKey fromInvInfo, InvMoveOptions options)
        {
            // Does nothing unless options are given and request a whole-LPN move.
            if (options.IsNotNull() && options.IsWholeLpnMove)
            {
                #region 检测货品合计数量和可用数量是否一致
                #region 检测检测货品合计数量和可用数量是否一致
                // Nothing on the pallet may be reserved. For example, INV_QTY summing to 10 with
                // AVAILABLE_QTY summing to 8 throws.
                if (invs.Sum(n => n.INV_QTY) != invs.Sum(n => n.AVAILABLE_QTY))
                {
                    throw new BusinessException(C.R("INV_QTY") + "与" + C.R("AVAILABLE_QTY") + ",不一致");
                }
                #endregion

                #region 检查入库相关单据余量
                // Rejects the move if any outbound stockup, replenishment or pick task touches the
                // source location for one of these SKUs.
                var dal = Unity.Resolve<CrudRepositoryBase>();
                var skuIds = invs.Select(n => n.SKU_ID).Distinct().ToList();
                // Stockup detail blocks only in New or PartStockup. Replenishment blocks in any
                // status except Conmplete or Closed, compared as strings. Pick detail blocks in
                // any status except Cancelled, Closed or Shipped.
                var stockupStatus = new[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
                var replenishmentStatus = new[] { ReplenishmentStatus.Conmplete.ToString(), ReplenishmentStatus.Closed.ToString() };
                var pickStatus = new[] { OrderStatus.Cancelled, OrderStatus.Closed, OrderStatus.Shipped };

                if (dal.GetQueryableByQuery<shipping_stockup_detail>(n => n.LOC == fromInvInfo.LOC
                    && skuIds.Contains(n.SKU_ID) && stockupStatus.Contains(n.STOCKUP_STATUS_SC), false).Any()
                    || dal.GetQueryableByQuery<replenishment>(n => n.FROM_LOC == fromInvInfo.LOC
                        && skuIds.Contains(n.SKU_ID)
                        && !replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC), false).Any()
                    || dal.GetQueryableByQuery<shipping_pick_detail>(n => n.LOC == fromInvInfo.LOC
                        && skuIds.Contains(n.SKU_ID)
                        && !pickStatus.Contains(n.ORDER_STATUS_SC), false).Any())
                {
                    throw new BusinessException(C.R("LOC") + C.R("SKU_ID") + "有任务占用，无法移动");
                }
                #endregion
                #endregion
            }
        }

        private void CheckInv(List<vinventory> invs)
        {
            // An empty match is an error here, so the later steps can assume at least one
            // inventory row.
            if (!invs.Any())
            {
                throw new BusinessException("未匹配到库存");
            }
        }

        /// <summary>
        /// 检查移动数量
        /// </summary>
        private void CheckMoveQty(decimal? moveQty)
        {
            // A null quantity passes this check; only zero or negative values are rejected.
            if (moveQty.HasValue && moveQty.Value <= 0)
            {
                throw new BusinessException(C.R("InvInfoService_000409"));
            }
        }

        /// <summary>
        /// T2 is the line id type returned by getProcessLineIdFunc, and T is the item type that
        /// processGroupFunc groups by string key for batch filling and processing.
        /// </summary>
        public List<SyncResult> MoveProcessAsPossible<T, T2>(string moveId, string processDescr, Func<List<T2>> getProcessLineIdFunc,
                    Func<List<T2>, IEnumerable<IGrouping<string, T>>> processGroupFunc, Action<List<T>> batchProcessFillAction, Func<List<T>, decimal> batchProcessFunc,
                    InvMoveFlowAbstratorProcessor processor, bool isWholeOrderProcess = false, bool isDetached = false)
        {
            List<SyncResult> syncResult = new List<SyncResult>();
            // The lock is named "MoveProcessing" and keyed by move id. Its 30 * 60 * 1000 ms
            // expiry is 1,800,000 ms, which is 30 minutes, and the warehouse id is set before Lock
            // is called.
            using (var quantumLockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing", moveId))
            {
                quantumLockManager.SetExpireTime(30 * 60 * 1000);
                quantumLockManager.SetWhId(CommonMethod.GetWhGid(Unity));
                quantumLockManager.Lock();
                var cacheManager = Unity.Resolve<CacheManagerEx>();
                // The description is cached for as long as the lock lives, using the lock's expiry
                // in seconds.
                cacheManager.Set(new[] { "MoveProcessingDescr", moveId }, processDescr, quantumLockManager.ExpireSecondTime);
                var processLineId = getProcessLineIdFunc();
                // With no lines, a single "N" result is returned before InitProcess or any batch
                // runs.
                if (!processLineId.Any())
                {
                    syncResult.Add(new SyncResult { IS_OK = "N", DATA_ID = moveId, ERROR_MSG = "没有需要处理的信息" });
                    return syncResult;
                }
                InitProcess(processor);
                // Dynamic because both batch methods return objects read through ProcessResult and
                // TotalQty, which are resolved at run time.
                dynamic processResult;
                if (isWholeOrderProcess)
                {
                    //分批处理失败后，整单回退处理
                    UnitOfWorkWrap.SetDetachedCommitted(isDetached);
                    processResult = BatchProcessWholeOrder(moveId, processLineId, processGroupFunc, batchProcessFillAction, batchProcessFunc,
                                     cacheManager, quantumLockManager.ExpireSecondTime);
                    syncResult.AddRange(processResult.ProcessResult);
                }
                else
                {
                    // Detached commits are used only for more than 200 lines: 201 lines gives
                    // true, 200 gives false.
                    UnitOfWorkWrap.SetDetachedCommitted(processLineId.Count > 200);
                    processResult = BatchProcess(moveId, processLineId, processGroupFunc, batchProcessFillAction, batchProcessFunc,
                                     cacheManager, quantumLockManager.ExpireSecondTime);
                    syncResult.AddRange(processResult.ProcessResult);
                    //执行成功后避免后续操作异常，立即重置避免抛错。
                    UnitOfWorkWrap.ResetDetachedCommitted();
                }
                // A "Y" result is added before UpdateMove runs. Both return paths return the same
                // list, so an UpdateMove failure still leaves the "Y" entry and is only logged.
                if (processResult.TotalQty > 0)
                {
                    syncResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = moveId });
                    //增加后续过程处理

                    if (UpdateMove(moveId, processResult.TotalQty, processor))
                    {
                        return syncResult;
                    }
                }
            }
            return syncResult;
        }

        /// <summary>
        /// Commits are prohibited first, then related data is reloaded, the move order is updated
        /// with the processed total, and the work is committed. Any exception is logged with the
        /// move id and turned into false instead of being rethrown.
        /// </summary>
        protected bool UpdateMove(string moveId, decimal totalQty, InvMoveFlowAbstratorProcessor processor)
        {
            try
            {
                UnitOfWorkWrap.ProhibitCommit();
                processor.RelatedData.Reload();
                processor.UpdateMoveOrder(totalQty);
                AppServiceCommon.Commit(this);
            }
            catch (Exception ex)
            {
                LogEx.LogError($"更新主单[{moveId}]失败:" + ex.JsonSerializer());
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取并发锁的提示消息
        /// </summary>
        /// <param name="moveId"></param>
        /// <param name="cacheManager"></param>
        /// <returns></returns>
        protected static string GetConcurrencyMsg(string moveId, CacheManagerEx cacheManager)
        {
            // The description is read from the "MoveManualProcessingDescr" cache key, and "手工操作"
            // is used when nothing is cached.
            var msg = C.R($"{moveId}正在执行{C.R(cacheManager.Get<string>(new[] { "MoveManualProcessingDescr", moveId }) ?? "手工操作")},请重试");
            return msg;
        }

        /// <summary>
        /// Each field falls back on its own default, so null options give RFMove, Normal, Optimize
        /// and "N".
        /// </summary>
        private static InvMoveDTO GenerateMoveDTO(InvMoveOptions options, string ownerId)
        {
            return new InvMoveDTO
            {
                ownerid = ownerId,
                moveModeSc = options?.MoveModeSC ?? "RFMove",
                moveTypeSc = options?.MoveTypeSC ?? "Normal",
                moveReasonSc = options?.MoveReasonSC ?? "Optimize",
                IsGenrateTask = options?.IsGenrateTask ?? "N"
            };
        }

        private void CheckUniqueOwner(InvKey fromInvInfo, List<vinventory> invs)
        {
            // An empty list has zero distinct owners and passes; two or more distinct OWNER_ID
            // values throw.
            if (invs.Select(s => s.OWNER_ID).Distinct().Count() > 1)
            {
                throw new BusinessException($"托盘[{fromInvInfo.LPN_ID}]暂不支持多货主移动");
            }
        }

        /// <summary>
        /// For each move line, its UDF is looked up in unionSerialRelations and each related UDF is
        /// mapped to a serial number through serialRelations. Serial details with those numbers are
        /// then stamped with the move id and the line's LINE_ID. A missing dictionary key throws,
        /// and a serial matched by several lines keeps the last line's id.
        /// </summary>
        private void SetOrderAndLineId(List<SerialDetail> serialDetails, string moveId, List<InvMoveDetailEditDTO> item2,
                              Dictionary<UDFSettingDTO, string> serialRelations, Dictionary<UDFSettingDTO,
                              List<UDFSettingDTO>> unionSerialRelations)
        {
            foreach (var line in item2)
            {
                var serialNos = unionSerialRelations[line.UDF].Select(n => serialRelations[n]).ToList();
                foreach (var serialDetail in serialDetails.Where(n => serialNos.Contains(n.SERIAL_NO)))
                {
                    serialDetail.ORDER_ID = moveId;
                    serialDetail.LINE_ID = line.LINE_ID;
                }
            }
        }

        private InvMoveEditDTO GenerateMoveEditDTO(string ownerId, InvMoveOptions options, InvMoveEditDTO editDTO = null)
        {
            // An existing DTO is changed in place and returned. Only null fields are filled, first
            // from options and then from constants; for example, null MOVE_TYPE_SC and null
            // options.MoveTypeSC give "Normal".
            if (editDTO.IsNotNull())
            {
                editDTO.OWNER_ID = editDTO.OWNER_ID ?? ownerId;
                editDTO.SKU_OWNER_ID = editDTO.SKU_OWNER_ID ?? ownerId;
                editDTO.MOVE_MODE_SC = editDTO.MOVE_MODE_SC ?? options?.MoveModeSC ?? "RFMove";
                editDTO.MOVE_TYPE_SC = editDTO.MOVE_TYPE_SC ?? options?.MoveTypeSC ?? "Normal";
                editDTO.MOVE_REASON_SC = editDTO.MOVE_REASON_SC ?? options?.MoveReasonSC ?? "Optimize";
                editDTO.IS_GENERATE_DEVICE_TASK = editDTO.IS_GENERATE_DEVICE_TASK ?? options?.IsGenrateTask ?? "N";
            }
            else
            {
                editDTO = new InvMoveEditDTO
                {
                    OWNER_ID = ownerId,
                    SKU_OWNER_ID = ownerId,
                    MOVE_MODE_SC = options?.MoveModeSC ?? "RFMove",
                    MOVE_TYPE_SC = options?.MoveTypeSC ?? "Normal",
                    MOVE_REASON_SC = options?.MoveReasonSC ?? "Optimize",
                    IS_GENERATE_DEVICE_TASK = options?.IsGenrateTask ?? "N"
                };
            }

            return editDTO;
        }
    }
}
