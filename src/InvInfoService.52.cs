/*
 * Confirms inventory moves, either whole moves by id or chosen pick-detail lines by GUID, and
 * reports each outcome as a SyncResult with IS_OK "Y" or "N" instead of throwing. Confirm and
 * DetailConfirm first take MoveProcessing locks and cache a description per move. They then check
 * the move with CheckCanManualConfirm, group pick details by SKU for SaveConfirm, write an
 * operation log and set the move to Confirmed through InvFunction. In Confirm, a confirmed move
 * with a destination warehouse then gets a transfer order through CreateTROrder, while
 * DetailConfirm triggers a pick through DiseaseUpService. BetachDetailConfirm splits a GUID list
 * by move and runs DetailConfirm once per move.
 */
using FunctionStatusProxyService;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.Validation;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Outbound;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service;
using SCM.WMS7.Service.Batch;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.CrudEx;
using SCM.WMS7.Service.Common.CustomBinder;
using SCM.WMS7.Service.EmbededView;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class InvInfoService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, IService.IOutboundInfoService
    {
        /// <summary>
        /// 整单确认
        /// </summary>
        /// <param name="moveids"></param>
        public System.Collections.Generic.List<SyncResult> Confirm(System.Collections.Generic.List<string> moveids, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            // Results build up across all move ids, and each failure is added as an "N" entry, so
            // one bad move does not stop the others.
            System.Collections.Generic.List<SyncResult> rlist = new System.Collections.Generic.List<SyncResult>();
            var container = UnityTool.GetUnityContainer(ref wh);
            var pickDetRepo = container.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_move_pick_detail>>();
            var detRepo = container.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_move_detail>>();
            var invFunction = container.Resolve<InvFunction>();
            var uow = container.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            // The lock manager is disposed when this using block ends, after every move has been
            // handled and before SendMessage runs.
            using (var lockManager = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing"))
            {
                // 30 * 60 * 1000 = 1,800,000 ms, so locks last 30 minutes; the cached description
                // uses ExpireSecondTime so it lives as long as the lock.
                lockManager.SetExpireTime(30 * 60 * 1000);
                lockManager.SetWhId(CommonMethod.GetWhGid(container));

                var cacheMg = container.Resolve<CacheManagerEx>();
                // Every move id is locked before any move is confirmed. This loop is outside the
                // per-move try, so an exception here leaves Confirm with no results.
                foreach (var m in moveids)
                {
                    cacheMg.Set(new string[] { "MoveProcessingDescr", m }, C.R("MOVE") + C.R("确认"), lockManager.ExpireSecondTime);
                    lockManager.Init(m, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null);
                    lockManager.Lock();
                }


                foreach (var moveid in moveids)
                {
                    try
                    {
                        // Throws a BusinessException for a missing, New, Confirmed or Closed move;
                        // the catch at the end of the loop turns it into an "N" result for this
                        // move.
                        CheckCanManualConfirm(container, moveid);

                        var pickDetList = pickDetRepo.GetByQuery(q => q.MOVE_ID == moveid);

                        if (pickDetList == null || pickDetList.Count == 0)
                        {
                            rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000400") });
                            // This moves on to the next move id in the list.
                            continue;
                        }

                        // Only pick details with status code 10 go on to be confirmed; the rest
                        // are dropped from this run.
                        pickDetList = pickDetList.Where(q => q.MOVE_STATUS_SC == 10).ToList();
                        if (pickDetList == null || pickDetList.Count() == 0)
                        {
                            // When no detail is left at code 10, a move below PartConfirmed is
                            // marked Confirmed directly and reported "Y". Any other move gets the
                            // same error as a move with no details.
                            var move = _repo.GetByID<inv_move>(moveid);
                            if (move != null && move.MOVE_STATUS_SC < InvMoveStatus.PartConfirmed)
                            {
                                invFunction.UpdateInvMoveStatus(moveid, InvMoveStatus.Confirmed, false, wh, false);
                                rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "Y" });
                            }
                            else
                            {
                                rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("InvInfoService_000400") });
                            }
                            // With a single move id the method returns here and skips SendMessage;
                            // with several it goes on to the next id.
                            if (moveids.Count == 1)
                            {
                                return rlist;
                            }
                            continue;
                        }

                        // When setting SYS-10196 is on, InvMoveService confirms the move instead
                        // of the per-SKU SaveConfirm path below, and that path's log and status
                        // steps are skipped.
                        if (Service.Common.Cache.CacheSysSetting.IsSettingSwitchOn(container, "SYS-10196"))
                        {
                            var invMoveService = container.Resolve<Inv.InvMoveService>();

                            invMoveService.SetData(moveid, 0);
                            rlist.AddRange(invMoveService.Confirm());
                            // ReleaseToLoc gets the whole result list, including entries from
                            // earlier moves in this call.
                            ReleaseToLoc(rlist);

                            // Order holds the move after Confirm, and only a fully confirmed move
                            // with a destination warehouse gets a transfer order.
                            if (invMoveService.Order.MOVE_STATUS_SC== InvMoveStatus.Confirmed && !string.IsNullOrEmpty(invMoveService.Order.DEST_WH_GID))
                            {
                                try
                                {
                                    // isChecked is true because status and destination were just
                                    // checked. A failure is recorded as an "N" result, and nothing
                                    // here reverses the confirmation.
                                    CreateTROrder(invMoveService.Order.MOVE_ID, true);
                                }
                                catch (Exception ex)
                                {
                                    rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("生成跨仓单失败") + ":" + ex.Message });
                                }
                            }
                            continue;
                        }

                        // Details are grouped by SKU, so each SaveConfirm call gets every pending
                        // line of one SKU as a single item.
                        var skuidList = pickDetList.Select(s => s.SKU_ID).Distinct().ToList();
                        var pickDetData = new List<object>();
                        foreach (var item in skuidList)
                        {
                            var groupArray = pickDetList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.MOVE_ID + o.LINE_ID).ToList();
                            pickDetData.Add(groupArray);
                        }

                        // The results for this move are added to those gathered for earlier
                        // move ids in this call.
                        var moveResult = pickDetData.ThreadExecLimit<inv_move_pick_detail>(true, 0).GetResult<object, SyncResult>((item, index) =>
                        {
                            return SaveConfirm(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                        });
                        rlist.AddRange(moveResult);
                        // With no results at all, the move gets an error and skips the log, the
                        // status update and the transfer order.
                        if (moveResult.Count == 0)
                        {
                            rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                            continue;
                        }

                        try
                        {
                            // The log counts this move's "Y" and "N" results. A failure to write
                            // it is only logged and does not stop the status update.
                            container.Resolve<OperationLog.IOperationLogProcessor>().UdfLog(new OperationLog.UdfOperationInfo()
                            {
                                BussnessId = moveid,
                                Status = OperationLog.OperationStatus.Success,
                                OperationModule = OperationLog.OperationModule.MOVE,
                                OperationLog = string.Format("#整单确认#:#成功#:{0},#失败#:{1}", moveResult.Where(w => w.IS_OK == "Y").Count(), moveResult.Where(w => w.IS_OK == "N").Count()),
                                IsCommit = true
                            });
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogError("移动确认保存操作信息错误");
                            LogEx.LogError(ex);
                        }
                        // A non-empty return is taken as a failure message and added as an "N"
                        // result, but processing of this move goes on.
                        var upMoveStatus = invFunction.UpdateInvMoveStatus(moveid, InvMoveStatus.Confirmed, false, wh, false);

                        if (!string.IsNullOrEmpty(upMoveStatus))
                        {
                            rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + upMoveStatus });
                        }

                        // The move is read again for its destination warehouse;
                        // CheckCanManualConfirm has already shown that it exists.
                        var moveOrder = container.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByID<inv_move>(moveid);

                        // The transfer order depends on the status invFunction holds after
                        // UpdateInvMoveStatus, not on the moveOrder just read.
                        if (invFunction.InvMoveOrderStatus != null && invFunction.InvMoveOrderStatus == InvMoveStatus.Confirmed && !string.IsNullOrEmpty(moveOrder.DEST_WH_GID))
                        {
                            try
                            {
                                CreateTROrder(moveOrder.MOVE_ID, true);
                            }
                            catch (Exception ex)
                            {
                                rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("生成跨仓单失败") + ":" + ex.Message });
                            }
                        }

                    }
                    catch (Exception ex)
                    {
                        // Any exception for this move, including CheckCanManualConfirm's
                        // BusinessException, becomes one "N" result, and the loop goes on with the
                        // next id.
                        rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + ex.Message });
                    }
                }
            }
            SendMessage(container);
            return rlist;
        }

        public void CreateTROrder(string moveId)
        {
            // Passing isChecked = false makes CreateTROrder load and check the move itself before
            // calling the destination warehouse.
            CreateTROrder(moveId, false);
        }

        /// <summary>
        /// 明细确认
        /// </summary>
        /// <param name="moveid"></param>
        /// <param name="lineids"></param>
        public System.Collections.Generic.List<SyncResult> DetailConfirm(string moveid, string lineids, string guids, RoleManage.DTO.WHConfigQueryDTO wh = null)
        {
            System.Collections.Generic.List<SyncResult> rlist = new System.Collections.Generic.List<SyncResult>();
            var container = UnityTool.GetUnityContainer(ref wh);
            var pickDetRepo = container.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<inv_move_pick_detail>>();
            var invFunction = container.Resolve<InvFunction>();
            var uow = container.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<scmwmsContext>>();
            // Empty entries are dropped, so "a,,b," gives two keys. A null guids throws here,
            // outside any try.
            var listKey = guids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            using (var lockManager = QuantumLockManagerProxy.GetQuantumLockManager("MoveProcessing"))
            {
                lockManager.SetExpireTime(30 * 60 * 1000);
                lockManager.SetWhId(CommonMethod.GetWhGid(container));
                var cacheMg = container.Resolve<CacheManagerEx>();
                foreach (var m in listKey)
                {
                    // Every GUID writes the same description entry for the move, while the lock is
                    // set up once per GUID under this move id, with the GUID passed as the last
                    // argument to Init.
                    cacheMg.Set(new string[] { "MoveProcessingDescr", moveid }, C.R("MOVE") + C.R("确认"), lockManager.ExpireSecondTime);

                    lockManager.Init(moveid, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes, null, m);
                    lockManager.Lock();
                }

                try
                {
                    // A failed check jumps to the catch below and yields a single "N" result, so
                    // nothing is saved.
                    CheckCanManualConfirm(container, moveid);
                    // Details are selected by GUID alone, since moveid is not part of this query,
                    // and no status filter is applied.
                    var pickDetList = pickDetRepo.GetByQuery(q => listKey.Contains(q.GUID));
                    var skuidList = pickDetList.Select(s => s.SKU_ID).Distinct().ToList();
                    var pickDetData = new List<object>();

                    foreach (var item in skuidList)
                    {
                        var groupArray = pickDetList.Where(w => w.SKU_ID == item).OrderByDescending(o => o.MOVE_ID + o.LINE_ID).ToList();
                        pickDetData.Add(groupArray);
                    }

                    // Unlike Confirm, the results are assigned rather than appended, so rlist now
                    // holds only this call's SaveConfirm results.
                    rlist = pickDetData.ThreadExecLimit<inv_move_pick_detail>(true, 0).GetResult<object, SyncResult>((item, index) =>
                    {
                        return SaveConfirm(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    });

                    // With no results, one error entry is added, but the log, the status update
                    // and the pick trigger below still run.
                    if (rlist.Count == 0)
                    {
                        rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                    }

                    // This log call is inside the try, so a failure here goes to the catch and
                    // skips the status update and the pick trigger.
                    container.Resolve<OperationLog.IOperationLogProcessor>().UdfLog(new OperationLog.UdfOperationInfo()
                    {
                        BussnessId = moveid,
                        Status = OperationLog.OperationStatus.Success,
                        OperationModule = OperationLog.OperationModule.MOVE,
                        OperationLog = string.Format("#明细确认#:#成功#:{0},#失败#:{1}", rlist.Where(w => w.IS_OK == "Y").Count(), rlist.Where(w => w.IS_OK == "N").Count()),
                        IsCommit = true
                    });

                    // A non-empty return is taken as a failure message and added as an "N" result.
                    var upMoveStatus = invFunction.UpdateInvMoveStatus(moveid, InvMoveStatus.Confirmed, false, wh, false);

                    if (!string.IsNullOrEmpty(upMoveStatus))
                    {
                        rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + upMoveStatus });
                    }

                    //对接需求：自动触发出库单分配拣货
                    try
                    {
                        // Init gets this move's external move id and the selected details before
                        // Pick runs. Failures go only to the info log and never reach rlist.
                        var diseaseUpService = _unity.Resolve<DiseaseUpService>();
                        var externalMoveId = _repo.Get<inv_move>(p => p.MOVE_ID == moveid).EXTERNAL_MOVE_ID;
                        diseaseUpService.Init(externalMoveId, pickDetList);
                        diseaseUpService.Pick();
                    }
                    catch (Exception ex)
                    {
                        LogEx.LogInfo("出库单自动分配拣货失败:" + ex.Message);
                    }
                }
                catch (Exception ex)
                {
                    rlist.Add(new SyncResult() { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + ex.Message });
                }
            }

            return rlist;
        }

        /// <summary>
        /// 批量明细确认
        /// </summary>
        /// <param name="guids"></param>
        public System.Collections.Generic.List<SyncResult> BetachDetailConfirm(string guids)
        {
            System.Collections.Generic.List<SyncResult> rlist = new System.Collections.Generic.List<SyncResult>();
            if (string.IsNullOrEmpty(guids))
            {
                // A null or empty guids returns an empty list without locking or reading anything.
                return rlist;
            }
            // Each key is taken as a move id and its value as that move's GUID list, so each move
            // gets its own DetailConfirm call and its own locks.
            var moveIdAndGuids = GetGroupDetailsByGuids(guids);
            foreach (var item in moveIdAndGuids)
            {
                // wh is left at its null default and lineids is null; each move's results are
                // appended in turn.
                rlist.AddRange(DetailConfirm(item.Key, null, item.Value));
            }
            return rlist;
        }

        /// <summary>
        /// Creates the transfer-in move of a confirmed move that has a destination warehouse: the
        /// destination warehouse builds it from this move (CreateInvMoveTROrder). The confirm paths
        /// pass isChecked = true, having checked the status and destination already.
        /// </summary>
        private void CreateTROrder(string moveId, bool isChecked)
        {
            // The container is resolved without a warehouse config, unlike the confirm methods,
            // which pass theirs.
            var unity = UnityTool.GetUnityContainer();
            var move = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByID<inv_move>(moveId);
            // With isChecked false, a missing move, a move that is not Confirmed or one without
            // DEST_WH_GID throws; with true, no check is made.
            if (!isChecked && (move == null || move.MOVE_STATUS_SC != InvMoveStatus.Confirmed || string.IsNullOrEmpty(move.DEST_WH_GID)))
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(moveId + "," + C.R("InvInfoService_000374"));
            }
            // The client is addressed by DEST_WH_GID, and the request carries the move id and this
            // warehouse's GID as the source.
            new SCM.WMS7.Proxy.ThirdParty.WMSWebApiServiceClient(move.DEST_WH_GID).CreateInvMoveTROrder(
                new SCM.WMS7.DTO.Api.Request.TRInvMoveRequestDTO { MoveId = moveId, SourceWhGid = CommonMethod.GetWhGid(unity) });
        }

        /// <summary>
        /// Checks that the move can be confirmed by hand: it exists and is neither New (nothing
        /// allocated), Confirmed nor Closed.
        /// </summary>
        private void CheckCanManualConfirm(IWmsWorkContext unity, string moveId)
        {
            var move = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>().GetByID<inv_move>(moveId);
            if (move == null)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(moveId + "," + C.R("VAS_000348"));
            }
            // The error for a wrong status is the same InvInfoService_000374 that CreateTROrder
            // uses.
            if (move.MOVE_STATUS_SC == InvMoveStatus.New || move.MOVE_STATUS_SC == InvMoveStatus.Confirmed || move.MOVE_STATUS_SC == InvMoveStatus.Closed)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(moveId + "," + C.R("InvInfoService_000374"));
            }
        }
    }
}
