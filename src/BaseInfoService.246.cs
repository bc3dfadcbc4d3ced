/*
 * Serves warehouse-control (WCS) callbacks: it cancels putaway or inventory-move allocations,
 * marks a location or its whole location group with a status, re-requests putaway for an LPN, and
 * confirms finished putaway, move or shipping tasks. The cancel methods share one pattern. They
 * resolve a repository and a unit of work from the unity container and check their inputs before
 * any transaction exists. Inside one database transaction they then run the processor,
 * UpdateLocGroupStatus and unitofWork.Commit(true), and commit. Any failure inside rolls
 * everything back and is rethrown as a BusinessException carrying only the original message. The
 * finish methods delegate to the inbound, inventory and outbound services and open no transaction
 * of their own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Infrastructure.Utilities;
using SCM.RoleManage.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Helper;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.Inv;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础数据查看界面服务实现类；先重新封装后被WCS调用只在此类实现
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// 调用WCS取消上架任务的移库库存拣货分配
        /// </summary>
        public void CancelInvMoveAllocateAndLockLoc(string movePickId, string loc, string locStatus)
        {
            // The unit of work's DataContext is the one the transaction below is opened on, so its
            // Commit(true) calls write inside that transaction.
            var dao = unity.Resolve<CrudRepositoryBase>();
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Both lookups run before the transaction starts, so a missing record throws a plain
            // BusinessException and leaves nothing to roll back.
            var moveAllocate = dao.Get<inv_move_pick_detail>(p => p.GUID == movePickId);
            if (moveAllocate == null)
                throw new BusinessException(string.Format(C.R("VAS_000141"), movePickId));
            // 判断新库位是否存在
            if (!string.IsNullOrEmpty(loc))
            {
                // An empty loc skips this check and also makes UpdateLocGroupStatus do nothing. A
                // non-empty loc must exist here, which UpdateLocGroupStatus depends on, since it
                // dereferences the location it loads without a null check.
                var locModel = dao.Get<location>(p => p.LOC == loc);
                var bl = (locModel != null);
                if (!bl)
                    throw new BusinessException(string.Format(C.R("WebApiService_000385"), loc));
            }
            using (IDbContextTransaction dbTrans = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    var invMoveProcessor = unity.Resolve<InvMoveProcessor>();
                    // The processor is first loaded with the move order (MOVE_ID) that owns the
                    // pick detail, then asked to cancel just that one detail.
                    invMoveProcessor.SetProcessData(moveAllocate.MOVE_ID);
                    invMoveProcessor.CancelAllocate(new List<inv_move_pick_detail>() { moveAllocate });//取消分配
                    UpdateLocGroupStatus(loc, locStatus);
                    // Commit(true) writes the tracked changes, including the status edits from
                    // UpdateLocGroupStatus, but they stay undoable until dbTrans.Commit on the
                    // next line.
                    unitofWork.Commit(true);
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    dbTrans.Rollback();
                    // Any exception, including one thrown by the processor, is replaced by a new
                    // BusinessException holding only its message.
                    throw new BusinessException(ex.Message);
                }
            }
        }

        /// <summary>
        /// 根据库位修改库位组状态
        /// </summary>
        /// <param loc="库位编号"></param>
        /// <param locStatus="库位状态"></param>
        private void UpdateLocGroupStatus(string loc, string locStatus)
        {
            // Either value empty means no status change is wanted, so the method returns without
            // querying.
            if (string.IsNullOrEmpty(loc) || string.IsNullOrEmpty(locStatus)) return;

            var dao = unity.Resolve<CrudRepositoryBase>();

            var loctionModel = dao.Get<location>(p => p.LOC == loc);

            // If the location has a LOC_GROUP, every location in that group is selected, itself
            // included. If it has none, only the location itself is selected. Example: A1 in group
            // G with A2 and A3 changes all three, while an ungrouped A1 changes only A1.
            var locationList = dao.GetByQuery<location>(p => (!string.IsNullOrEmpty(loctionModel.LOC_GROUP) && p.LOC_GROUP == loctionModel.LOC_GROUP) || p.LOC == loctionModel.LOC);
            locationList.ForEach(p =>
            {
                // Nothing is saved here; the new STATUS values are written by the caller's
                // following unitofWork.Commit(true).
                p.STATUS = locStatus;
            });
        }

        /// <summary>
        /// 调用WCS取消上架任务的上架分配库存
        /// </summary>
        public DTO.Api.InboundResultApiDTO CancelPutawayAndReputaway(string msgTime, string taskId, string loc, string locStatus)
        {
            var dao = unity.Resolve<CrudRepositoryBase>();
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Here taskId is the putaway task detail's GUID; when it is not found, the method
            // throws before any transaction opens.
            var ptask = dao.Get<putaway_task_detail>(p => p.GUID == taskId);
            if (ptask == null)
                throw new BusinessException(string.Format(C.R("WebApiService_000386"), taskId));
            // 判断新库位是否存在
            if (!string.IsNullOrEmpty(loc))
            {
                var locModel = dao.Get<location>(p => p.LOC == loc);
                var bl = (locModel != null);
                if (!bl)
                    throw new BusinessException(string.Format(C.R("WebApiService_000385"), loc));
            }

            DTO.Api.InboundResultApiDTO result = null;

            using (IDbContextTransaction dbTrans = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //更新库位组状态
                    UpdateLocGroupStatus(loc, locStatus);
                    // The location-group status is written first, in the same transaction, so a
                    // later failure in the cancel or the retry rolls it back too.
                    unitofWork.Commit(true);
                    // TO_LPN_ID is read before CancelPutaway runs, so the retry uses the LPN the
                    // task held when it was loaded.
                    var fromLpnId = ptask.TO_LPN_ID;
                    var processor = unity.Resolve<PutawayProcessor>();
                    // The processor is scoped to the task's receipt before it cancels the single
                    // task detail.
                    processor.SetProcessData(ptask.RECEIPT_ID, false);
                    processor.CancelPutaway(new List<putaway_task_detail>() { ptask });//取消上架
                    // msgTime must be exactly 14 digits in year, month, day, hour, minute, second
                    // order. A malformed value throws here, after the cancel, and the catch rolls
                    // the cancel back.
                    var msgDateTime = DateTime.ParseExact(msgTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                    //调用上架重试接口
                    result = JalvovikWcsGetInBoundPutawayReTry(fromLpnId, msgDateTime);

                    // This second commit writes whatever the cancel and the retry changed, before
                    // the database transaction is committed.
                    unitofWork.Commit(true);
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    dbTrans.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }
            // The result is returned only after a successful commit; on failure the catch throws
            // instead.
            return result;
        }

        /// <summary>
        /// 调用WCS取消上架任务的移库库存分配
        /// </summary>
        public DTO.Api.InboundResultApiDTO CancelInvMoveAllocateAndReallocate(string msgTime, string pickId, string loc, string locStatus)
        {
            var dao = unity.Resolve<CrudRepositoryBase>();
            var unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            // Same flow as CancelPutawayAndReputaway, except that pickId names an inventory-move
            // pick detail and the cancel goes through InvMoveProcessor.
            var movePickModel = dao.Get<inv_move_pick_detail>(p => p.GUID == pickId);
            if (movePickModel == null)
                throw new BusinessException(string.Format(C.R("WebApiService_000387"), pickId));
            // 判断新库位是否存在
            if (!string.IsNullOrEmpty(loc))
            {
                var locModel = dao.Get<location>(p => p.LOC == loc);
                var bl = (locModel != null);
                if (!bl)
                    throw new BusinessException(string.Format(C.R("WebApiService_000385"), loc));
            }
            DTO.Api.InboundResultApiDTO result = null;

            using (IDbContextTransaction dbTrans = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //更新库位组状态
                    UpdateLocGroupStatus(loc, locStatus);
                    unitofWork.Commit(true);
                    // Taken before the cancel runs; this is the LPN passed to the putaway retry.
                    var fromLpnId = movePickModel.TO_LPN_ID;
                    var invMoveProcessor = unity.Resolve<InvMoveProcessor>();
                    invMoveProcessor.SetProcessData(movePickModel.MOVE_ID);
                    invMoveProcessor.CancelAllocate(new List<inv_move_pick_detail>() { movePickModel });//取消分配
                    var msgDateTime = DateTime.ParseExact(msgTime, "yyyyMMddHHmmss", System.Globalization.CultureInfo.CurrentCulture);
                    //调用上架重试接口
                    result = JalvovikWcsGetInBoundPutawayReTry(fromLpnId, msgDateTime);

                    unitofWork.Commit(true);
                    dbTrans.Commit();
                }
                catch (Exception ex)
                {
                    dbTrans.Rollback();
                    throw new BusinessException(ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// 多PC号的上架完成 1.上架 2.移库上架
        /// </summary>
        public void JalvovikWcsFinishPutaway(string wmsTaskId, List<string> receiptType)
        {
            var dao = unity.Resolve<CrudRepositoryBase>();
            //操作时的工作上下文环境
            var whConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();

            try
            {
                // wmsTaskId is tried first as a putaway task detail ID, and then as a move pick
                // detail ID.
                var ptaskDetail = dao.GetByID<putaway_task_detail>(wmsTaskId);
                receipt receipt1 = null;
                if (ptaskDetail != null)
                {
                    // The receipt must match both the task's RECEIPT_ID and one of the given
                    // receipt types. If the type is not listed, the task is treated as not a
                    // putaway and falls through to the move lookup.
                    receipt1 = dao.Get<receipt>(s => s.RECEIPT_ID == ptaskDetail.RECEIPT_ID && receiptType.Contains(s.RECEIPT_TYPE_SC));
                }
                if (receipt1 != null && ptaskDetail != null)
                {
                    CommonMethod.ExecResultMsg(_inboundInfoService.PutawayConfirm(ptaskDetail.RECEIPT_ID, wmsTaskId, whConfigQueryDTO));
                }
                else
                {
                    var movePickDetail = dao.GetByID<inv_move_pick_detail>(wmsTaskId);
                    if (movePickDetail != null)
                    {
                        // The move is confirmed by MOVE_ID and by its line number passed as a
                        // string.
                        CommonMethod.ExecResultMsg(_invInfoService.DetailConfirm(movePickDetail.MOVE_ID, movePickDetail.LINE_ID.ToString(), wmsTaskId, null));
                    }
                    else
                    {
                        throw new BusinessException(string.Format(C.R("WebApiOutboundService_000001"), wmsTaskId));
                    }
                }
            }
            catch (Exception ex)
            {
                // The BusinessException thrown above is also caught here and rethrown with the
                // same message.
                throw new BusinessException(ex.Message);
            }
        }

                                #region 移库赋值
                                #endregion

        /// <summary>
        /// 多PC号复核完成
        /// </summary>
        public void JalvovikWcsFinishReport(string wmsTaskId, List<string> orderType)
        {
            var dao = unity.Resolve<CrudRepositoryBase>();

            //操作时的工作上下文环境
            var whConfigQueryDTO = unity.Resolve<WHConfigQueryDTO>();
            try
            {
                // The pick row must match both PICK_ID and one of the listed order types;
                // otherwise the else branch reports the task and the types joined by commas.
                var shippPickDetail = dao.Get<v_shipping_pick_list>(s => s.PICK_ID == wmsTaskId && orderType.Contains(s.ORDER_TYPE_SC));
                if (shippPickDetail != null)
                {
                    // Nothing allocated and nothing picked means there is neither anything to pick
                    // nor anything to ship.
                    if (shippPickDetail.ALLOCATED_QTY == decimal.Zero && shippPickDetail.PICKED_QTY == decimal.Zero)
                    {
                        throw new BusinessException(string.Format(C.R("供盘任务:{0}，没有可拣货或者发货的信息"), wmsTaskId));
                    }
                    else if (shippPickDetail.ALLOCATED_QTY > decimal.Zero)
                    {
                        // Remaining allocated quantity is auto-picked first. A non-empty returned
                        // string is treated as the failure message.
                        var ms = _outboundInfoService.DetailAutoPick(shippPickDetail.SHIPPING_ORDER_ID, shippPickDetail.PICK_ID, "", "", "", whConfigQueryDTO);
                        if (!string.IsNullOrEmpty(ms))
                        {
                            throw new BusinessException(string.Format(C.R("供盘任务:{0}确认拣货失败,{1}"), wmsTaskId, ms));
                        }
                    }
                    // Shipping always follows. Example: ALLOCATED_QTY 0 and PICKED_QTY 5 skips
                    // picking and ships directly, while ALLOCATED_QTY 3 picks first and then
                    // ships.
                    CommonMethod.ExecResultMsg(_outboundInfoService.DetailShipping(shippPickDetail.SHIPPING_ORDER_ID, "", shippPickDetail.PICK_ID, whConfigQueryDTO));
                }
                else
                {
                    throw new BusinessException(string.Format(C.R("WebApiOutboundService_000004"), wmsTaskId, string.Join(", ", orderType)));
                }

            }
            catch (Exception ex)
            {
                throw new BusinessException(ex.Message);
            }
        }

        /// <summary>
        /// Asks for the inbound putaway of the LPN again after its putaway or move allocation was cancelled at the WCS'
        /// request (Jalvovik WCS, message time msgTime): what the retry does and what InboundResultApiDTO carries back
        /// (it has no fields in this tree) is not shown.
        /// </summary>
        private DTO.Api.InboundResultApiDTO JalvovikWcsGetInBoundPutawayReTry(string lpnId, DateTime msgTime)
        {
            throw new NotSupportedException("BaseInfoService.JalvovikWcsGetInBoundPutawayReTry is not in this tree.");
        }
    }
}
