/*
 * Allocates stock-move lines and cancels their allocation. DetailAllocate locks each requested
 * line of one move, and CancelAllocate locks each whole move; both write a cache description under
 * the move id. Each then groups the move rows by SKU and hands every group to ThreadExecLimit,
 * which feeds it to SaveAllocateByType or SaveCancelAllocate. Those workers give each line its own
 * child container and database transaction, so a failing line rolls back alone and returns an "N"
 * SyncResult. The callers then write an operation log and recompute the move status through
 * InvFunction.UpdateInvMoveStatus, adding an error row when it returns a message.
 */
#region 命名空间
using AutoMapper;
using FunctionStatusProxyService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.Contract.ConvertValue;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Changes;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Inv.MoveClass;
using SCM.WMS7.DTO.Inv.MoveSave;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.OutBound;
using SCM.WMS7.DTO.PDA;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Cross;
using SCM.WMS7.Service.Idmm;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.MoveClass;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Mob;
using SCM.WMS7.Service.NumberRuleBuilderService;
using SCM.WMS7.Service.LogInterface.Current;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Storage;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Value;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using static SCM.WMS7.Service.Common.CommonMethod;
#endregion

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 在库信息服务
    /// </summary>
    public partial class InvInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IOutboundInfoService
    {
        /// <summary>
        /// 分配商品
        /// </summary>
        /// <param name="moveid"></param>
        /// <param name="lineids"></param>
        /// <returns></returns>
        public List<SyncResult> DetailAllocate(string moveid, string lineids, WHConfigQueryDTO wh = null)
        {
            var res = new List<SyncResult>();
            var work = UnityTool.GetUnityContainer(ref wh);
            work.Resolve<CrudRepositoryBase>();
            var movedetailService = work.Resolve<CrudRepository<inv_move_detail>>();
            var invFuntion = work.Resolve<InvFunction>();
            var unitOfWork = work.Resolve<UnitOfWork<scmwmsContext>>();
            // lineids is a comma list of numeric line ids, and empty parts are dropped, so "1,,3"
            // gives [1, 3]. A token that is not numeric makes decimal.Parse throw before any lock
            // is taken and outside the try, so the caller gets the exception, not a result row.
            var listKey = lineids.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList().Select(s => decimal.Parse(s)).ToList();
            using (var qLockMan = QuantumLockManagerProxy.GetQuantumLockManager(LockClassificationCode.MoveProcessing))
            {
                // Expiry grows with the number of lines at 60000 each, so three lines give 180000.
                qLockMan.SetExpireTime(60000 * listKey.Count);
                qLockMan.SetWhId(work.GetWhGid());
                var cache = work.Resolve<CacheManagerEx>();
                // Each (moveid, lineid) pair is initialised and locked in turn. The cache entry is
                // keyed only by the move id, so every pass rewrites the same entry with the same
                // text.
                foreach (var lineid in listKey)
                {
                    cache.Set(new[] { LockKeyNames.MoveProcessingDescr, moveid }, $"{C.R(CODE.MOVE)}{C.R("分配")}", qLockMan.ExpireSecondTime);
                    qLockMan.Init(moveid, lineid);
                    qLockMan.Lock();
                }

                try
                {
                    //校验是否存在拣货工作任务进行中，存在的话不能做库存移动操作
                    CheckWavePickTaskDoing(work);

                    // Only lines still short of their quantity are kept. With MOVE_QTY 10,
                    // allocated 4 and confirmed 6, the sum 10 is not below 10, so that line drops
                    // out silently, as do ids that do not belong to the move.
                    var listDetail = movedetailService.GetByQuery(q => q.MOVE_ID == moveid && listKey.Contains(q.LINE_ID) && q.MOVE_ALLOCATED_QTY + q.MOVE_CONFIRM_QTY < q.MOVE_QTY, true, false);

                    var lstData = listDetail.Select(s => s.SKU_ID).Distinct().ToList();

                    List<object> listd = new List<object>();
                    foreach (var item in lstData)
                    {
                        // The sort key joins the move id and line id into one string, so lines are
                        // ordered as text in descending order.
                        var invMoveList = listDetail.Where(w => w.SKU_ID == item).OrderByDescending(o => o.MOVE_ID + o.LINE_ID).ToList();
                        listd.Add(invMoveList);
                    }
                    // Each SKU group is passed as one object to SaveAllocateByType, and res is
                    // replaced by the gathered per-line rows.
                    res = ThreadExecLimit<inv_move_detail>(listd, true, 0).GetResult((item, index) => SaveAllocateByType(item, wh));
                    // An empty result means no requested line passed the query above.
                    if (res.Count == 0)
                    {
                        res.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000394") });
                    }

                    // The log always has status Success and records the counts of Y and N rows.
                    // The "nothing allocated" row added above counts as a failure here.
                    work.Resolve<IOperationLogProcessor>().UdfLog(new UdfOperationInfo { BussnessId = moveid, Status = OperationStatus.Success, OperationModule = OperationModule.MOVE, OperationLog = $"#明细分配#:#成功#:{res.Where(w => w.IS_OK == "Y").Count()},#失败#:{res.Where(w => w.IS_OK == "N").Count()}", IsCommit = true });
                    // The status update runs even when every line failed. A non-empty return is a
                    // message that is reported as an extra failure row below.
                    var invMoveStatus = invFuntion.UpdateInvMoveStatus(moveid, InvMoveStatus.Allocated, false, wh: wh);
                    if (res.Any(n => n.IS_OK == "Y"))
                    {
                        // The interface commit is queued only when at least one line succeeded. It
                        // runs asynchronously, so its outcome never appears in res.
                        new TaskContextWithWh(work).RunAsync((obj, context) => InterfaceCommitLogger.CommitMove(moveid), moveid);
                    }
                    if (!string.IsNullOrEmpty(invMoveStatus))
                    {
                        res.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("VAS_000273")},{C.R("InvInfoService_000397")}:{invMoveStatus}" });
                    }
                }
                catch (Exception ex)
                {
                    // Rows gathered before the exception stay in res, and this move-level row is
                    // added after them.
                    res.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000277") + ":" + ex.Message });
                }
            }
            // The using block has ended here, so the lock manager is disposed before the rows are
            // returned.
            return res;
        }

        /// <summary>
        /// Stores the given options in the moveOptions field.
        /// </summary>
        public void SetMoveOptions(MoveOptions options){
            moveOptions = options;
        }


       
        /// <summary>
        /// 取消分配，移入临时
        /// </summary>
        /// <param name="moveids"></param>
        /// <returns></returns>
        public List<SyncResult> CancelAllocate(List<string> moveids)
        {
            var res = new List<SyncResult>();
            // This overload takes no warehouse config. It is resolved from the container below and
            // passed on to every worker call.
            var work = UnityTool.GetUnityContainer();
            var moveDetailService = work.Resolve<CrudRepository<inv_move_pick_detail>>();
            var invFuntion = work.Resolve<InvFunction>();
            var unitOfWork = work.Resolve<UnitOfWork<scmwmsContext>>();
            var wh = work.Resolve<WHConfigQueryDTO>();
            using (var qLockMan = QuantumLockManagerProxy.GetQuantumLockManager(LockClassificationCode.MoveProcessing))
            {
                // Expiry is 60000 × 30 per move, so two moves give 3600000.
                qLockMan.SetExpireTime(60000 * moveids.Count * 30);
                qLockMan.SetWhId(work.GetWhGid());
                var cache = work.Resolve<CacheManagerEx>();
                // Every move id is locked before any of them is processed.
                foreach (var moveid in moveids)
                {
                    cache.Set(new[] { LockKeyNames.MoveProcessingDescr, moveid }, $"{C.R(CODE.MOVE)}{C.R("Cancel")}{C.R("分配")}", qLockMan.ExpireSecondTime);
                    qLockMan.Init(moveid);
                    qLockMan.Lock();
                }

                // Moves are handled independently. An exception on one adds its own row, and the
                // loop continues with the next move.
                foreach (var moveid in moveids)
                {
                    try
                    {
                        // Only pick lines with a positive MOVE_QTY are cancelled. A null MOVE_QTY
                        // fails the comparison and is skipped.
                        var detailList = moveDetailService.GetByQuery(q => q.MOVE_ID == moveid && q.MOVE_QTY > (decimal?)0, true, false);
                        var boolRuleGets = detailList.Select(s => s.SKU_ID).Distinct().ToList();

                        var detailLists = new List<object>();
                        foreach (var item in boolRuleGets)
                        {
                            var detailList1 = detailList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.MOVE_ID + o.LINE_ID).ToList();
                            detailLists.Add(detailList1);
                        }
                        // The login user and session id are read here and passed to the worker,
                        // which sets them on its own logical context with SetLogicalLoginUser.
                        List<SyncResult> moveRes = ThreadExecLimit<inv_move_pick_detail>(detailLists, true, 0).GetResult((item, index) => SaveCancelAllocate(item, Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser(), Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID(), wh, true));
                        res.AddRange(moveRes);
                        // A move with no qualifying pick lines gets one failure row and skips
                        // logging and the status update.
                        if (moveRes.Count == 0)
                        {
                            res.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                            continue;
                        }
                        work.Resolve<IOperationLogProcessor>().UdfLog(new UdfOperationInfo { BussnessId = moveid, Status = OperationStatus.Success, OperationModule = OperationModule.MOVE, OperationLog = $"#整单取消分配#:#成功#:{moveRes.Where(w => w.IS_OK == "Y").Count()},#失败#:{moveRes.Where(w => w.IS_OK == "N").Count()}", IsCommit = true });
                        // The status is recomputed after the cancellation. Unlike DetailAllocate,
                        // no warehouse config is passed here.
                        var invMoveStatus = invFuntion.UpdateInvMoveStatus(moveid, InvMoveStatus.Allocated, true);
                        if (!string.IsNullOrEmpty(invMoveStatus))
                        {
                            res.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = $"{C.R("VAS_000273")},{C.R("VAS_000274")}:{invMoveStatus}" });
                        }
                    }
                    catch (Exception ex)
                    {
                        res.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000285") + ":" + ex.Message });
                    }
                }
            }
            return res;
        }

        /// <summary>
        /// Allocates the given move lines (one SKU group, a List of inv_move_detail) one by one, each in
        /// its own child container and transaction through InvFunction.ExecuteMoveAllocate, as the
        /// transfer and owner-transfer allocations do; one result row a line.
        /// </summary>
        private List<SyncResult> SaveAllocateByType(object obj, WHConfigQueryDTO wh)
        {
            var result = new List<SyncResult>();
            // The user id is read once per SKU group. The ?. yields null when there is no login
            // user, and that null is passed to ExecuteMoveAllocate.
            var userId = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser()?.UserID;
            foreach (var item in (List<inv_move_detail>)obj)
            {
                // A fresh child container per line gives each line its own work context and unit
                // of work, and so its own transaction.
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var workContext = scope.WorkContext as IWmsWorkContext;
                    var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                    var trans = unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        workContext.Resolve<InvFunction>().ExecuteMoveAllocate(workContext, unitOfWork, item, userId, wh);
                        // Pending changes are saved through the unit of work first, and only then
                        // is the database transaction committed.
                        unitOfWork.Commit(true);
                        trans.Commit();
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // The rollback undoes only this line. Earlier lines of the group are
                        // already committed, and the loop goes on with the next line.
                        trans.Rollback();
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                    finally
                    {
                        // Disposal sits in finally, so the transaction is released whether or not
                        // the commit succeeded.
                        trans.Dispose();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Cancels the allocation of the given move pick lines (a List of inv_move_pick_detail) one by
        /// one, each in its own child container and transaction through
        /// InvFunction.ExecuteMoveCancelAllocate, as TransferSaveCancelAllocate does for transfers; one
        /// result row a line.
        /// </summary>
        private List<SyncResult> SaveCancelAllocate(object obj, Quantum.FrameWorkCore.CommonModels.DTO_LOGIN_USER_INFO loginUser, string userssid, WHConfigQueryDTO wh, bool isDeleteTask)
        {
            var result = new List<SyncResult>();
            // The caller's user and session are set once for the whole group, before any line is
            // processed.
            CommonMethod.SetLogicalLoginUser(loginUser, userssid);
            foreach (var item in (List<inv_move_pick_detail>)obj)
            {
                using (var scope = UnityTool.GetCreateChildContainer(ref wh))
                {
                    var workContext = scope.WorkContext as IWmsWorkContext;
                    var unitOfWork = workContext.Resolve<UnitOfWork<scmwmsContext>>();
                    var trans = unitOfWork.DataContext.Database.BeginTransaction();
                    try
                    {
                        // loginUser.UserID is read inside the try, so a null login user produces
                        // an "N" row for each line instead of stopping the group.
                        workContext.Resolve<InvFunction>().ExecuteMoveCancelAllocate(workContext, unitOfWork, item, loginUser.UserID, isDeleteTask);
                        unitOfWork.Commit(true);
                        trans.Commit();
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                    }
                    catch (Exception ex)
                    {
                        // As in SaveAllocateByType, the rollback affects only this line, and the
                        // exception message becomes the row's ERROR_MSG.
                        trans.Rollback();
                        result.Add(new SyncResult { WH_ID = item.WH_ID, DATA_ID = item.MOVE_ID, DATA_LINE_ID = item.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = ex.Message });
                    }
                    finally
                    {
                        trans.Dispose();
                    }
                }
            }
            return result;
        }
    }
}
