/*
 * Lists move orders in status 20 or 25, and confirms chosen pick-detail lines of one move to a
 * single target location. The listing picks one branch by which filter is filled: move ID first,
 * then external move ID, then source location, else no filter. Each returned header gets the
 * source and target locations of one matching detail line. Confirmation checks the move and the
 * replenishment setting, then groups the lines by SKU and sets their target location. It runs
 * SaveConfirm for each group in parallel, then logs the inventory operation and sets the move to
 * Confirmed. Every failure comes back as a SyncResult row with IS_OK "N" rather than an exception.
 */
using Quantum.Framework;
using SCM.RoleManage.DTO;
using SCM.Log.DTO.SyncInfcLog;
using SCM.WMS7.DTO.Un;
using SCM.WMS7.DTO.InfcResult;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;
using Newtonsoft.Json;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.Inv;
using Quantum.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Customization.Brirario;
using SCM.WMS7.DTO.RF;
using Quantum.FrameWorkCore.Mapper.ExpressionVisitor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 移仓接口服务
    /// </summary>
    public partial class BrirarioService : IBrirarioService
    {
        #region 上架增强功能
        public List<InvmoveListDTO> GetInvMoveDetailList(string LOC, string MOVE_ID, string EXTERNAL_MOVE_ID)
        {
            var MoveRep = _unity.Resolve<CrudRepository<inv_move>>();
            var MoveDetailRep = _unity.Resolve<CrudRepository<inv_move_detail>>();
            List<inv_move_detail> detaillist = new List<inv_move_detail>();
            List<inv_move> movelist = new List<inv_move>();
            if (!string.IsNullOrEmpty(MOVE_ID))
            {
                // With a move ID given, an external move ID only narrows the match; both must then
                // be equal.
                if (!string.IsNullOrEmpty(EXTERNAL_MOVE_ID))
                {
                    movelist = MoveRep.GetByQuery(x => (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20) && x.MOVE_ID == MOVE_ID && x.EXTERNAL_MOVE_ID == EXTERNAL_MOVE_ID).ToList();
                }
                else
                {
                    movelist = MoveRep.GetByQuery(x => (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20) && x.MOVE_ID == MOVE_ID).ToList();
                }
                var moveid = movelist.Select(x => x.MOVE_ID).Distinct().ToList();
                var dtolist = movelist.Map<List<inv_move>, List<InvmoveListDTO>>();
                // LOC narrows only the detail lines, not the headers, so a move with no detail at
                // LOC is still returned, with null FROM_LOC and TO_LOC.
                if (!string.IsNullOrEmpty(LOC))
                {
                    detaillist = MoveDetailRep.GetByQuery(x => moveid.Contains(x.MOVE_ID) && x.LOC == LOC).ToList();
                }
                else
                {
                    detaillist = MoveDetailRep.GetByQuery(x => moveid.Contains(x.MOVE_ID)).ToList();
                }
                foreach (var item in dtolist)
                {
                    // The query has no ordering, so when a move has several detail lines,
                    // whichever comes first supplies both locations shown.
                    item.FROM_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.LOC;
                    item.TO_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.TO_LOC;
                }
                return dtolist;
            }
            // Reached only when MOVE_ID is empty; here the external move ID drives the header
            // query.
            if (!string.IsNullOrEmpty(EXTERNAL_MOVE_ID))
            {
                if (!string.IsNullOrEmpty(MOVE_ID))
                {
                    movelist = MoveRep.GetByQuery(x => (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20) && x.MOVE_ID == MOVE_ID && x.EXTERNAL_MOVE_ID == EXTERNAL_MOVE_ID).ToList();
                }
                else
                {
                    movelist = MoveRep.GetByQuery(x => (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20) && x.EXTERNAL_MOVE_ID == EXTERNAL_MOVE_ID).ToList();
                }
                var moveid = movelist.Select(x => x.MOVE_ID).Distinct().ToList();
                var dtolist = movelist.Map<List<inv_move>, List<InvmoveListDTO>>();
                if (!string.IsNullOrEmpty(LOC))
                {
                    detaillist = MoveDetailRep.GetByQuery(x => moveid.Contains(x.MOVE_ID) && x.LOC == LOC).ToList();
                }
                else
                {
                    detaillist = MoveDetailRep.GetByQuery(x => moveid.Contains(x.MOVE_ID)).ToList();
                }
                foreach (var item in dtolist)
                {
                    item.FROM_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.LOC;
                    item.TO_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.TO_LOC;
                }
                return dtolist;
            }
            // Reached only when both ID filters are empty and a source location is given.
            if (!string.IsNullOrEmpty(LOC))
            {
                if (!string.IsNullOrEmpty(MOVE_ID))
                {
                    movelist = MoveRep.GetByQuery(x => (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20) && x.MOVE_ID == MOVE_ID).ToList();
                }
                else if (!string.IsNullOrEmpty(EXTERNAL_MOVE_ID))
                {
                    movelist = MoveRep.GetByQuery(x => (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20) && x.EXTERNAL_MOVE_ID == EXTERNAL_MOVE_ID).ToList();
                }
                else
                {
                    // With only LOC set, detail lines at that location are read first and their
                    // move IDs drive the header query, so every returned move has a detail there.
                    // Example: LOC details belong to M1 and M2, and M2 has status 30, so only M1
                    // is returned.
                    detaillist = MoveDetailRep.GetByQuery(x => x.LOC == LOC).ToList();
                    var ids = detaillist.Select(x => x.MOVE_ID).Distinct().ToList();
                    movelist = MoveRep.GetByQuery(x => ids.Contains(x.MOVE_ID) && (x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20)).ToList();
                }
                var dtolist = movelist.Map<List<inv_move>, List<InvmoveListDTO>>();
                foreach (var item in dtolist)
                {
                    item.FROM_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.LOC;
                    item.TO_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.TO_LOC;
                }
                return dtolist;
            }

            // With no filter, every move in status 20 or 25 is returned, together with all of its
            // detail lines.
            movelist = MoveRep.GetByQuery(x => x.MOVE_STATUS_SC == 25 || x.MOVE_STATUS_SC == 20).ToList();
            var moveids = movelist.Select(x => x.MOVE_ID).Distinct().ToList();
            var returnlist = movelist.Map<List<inv_move>, List<InvmoveListDTO>>();
            detaillist = MoveDetailRep.GetByQuery(x => moveids.Contains(x.MOVE_ID)).ToList();
            foreach (var item in returnlist)
            {
                item.FROM_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.LOC;
                item.TO_LOC = detaillist.Where(x => x.MOVE_ID == item.MOVE_ID).FirstOrDefault()?.TO_LOC;
            }
            return returnlist;
        }
        /// <summary>
        /// 上架增强功能确认
        /// </summary>
        /// <param name="moveid">移动单号</param>
        /// <param name="toloc">目标库位</param>
        /// <param name="guids">数据集</param>
        /// <param name="wh">仓库信息</param>
        /// <returns></returns>
        public List<SyncResult> DetailConfirm(string moveid, string toloc, List<string> guids, WHConfigQueryDTO wh = null)
        {
            // Collects one outcome row per confirmed line or failure, and is returned even after
            // an exception.
            List<SyncResult> result = new List<SyncResult>();
            // wh is passed by reference so the helper can fill it; the container it returns
            // resolves the repositories for that warehouse.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var movePickDetailRep = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            var invfunction = unity.Resolve<InvFunction>();
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var invinfoserver = _unity.Resolve<InvInfoService>();
            List<string> listKey = guids;
            try
            {
                var move = unity.Resolve<CrudRepositoryBase>().Get<inv_move>(p => p.MOVE_ID == moveid);
                // Throwing here lands in the catch below, which turns the message into a single
                // "N" row.
                if (move == null)
                {
                    throw new BusinessException(C.R("移动单号" + moveid + "不存在或已删除"));
                }
                // Replenishment moves can be confirmed by hand only when system setting SYS-10134
                // is switched on.
                if (move.MOVE_TYPE_SC == "Replenishment" && !CacheSysSetting.IsSettingSwitchOn(unity, "SYS-10134"))
                    throw new BusinessException(C.R("补货类型的移动单，不允许手工确认！"));
                // GUIDs with no matching pick detail are skipped silently; if none match, no group
                // is built and the empty-result row below is added.
                var movepickDetails = movePickDetailRep.GetByQuery(q => listKey.Contains(q.GUID));
                var skuids = movepickDetails.Select(s => s.SKU_ID).Distinct().ToList();
                var confirmparmlist = new List<object>();
                foreach (var item in skuids)
                {
                    var parm = movepickDetails.Where(w => w.SKU_ID == item).OrderByDescending(o => o.MOVE_ID + o.LINE_ID).ToList();
                    foreach(var zz in parm)
                    {
                        // Every chosen line is sent to the one toloc, whatever target it had
                        // before. The change is made in memory before SaveConfirm sees the line.
                        zz.TO_LOC = toloc;
                    }
                    confirmparmlist.Add(parm);
                }
                // The helper runs the lambda once per SKU group under a thread limit and merges
                // the returned rows into one list. Each call carries the current user and session
                // ID.
                result = MultiTaskFactory.GetResult(CommonMethod.ThreadExecLimit<inv_move_pick_detail>(confirmparmlist, true), (item, index) =>
                {
                    var list = invinfoserver.SaveConfirm(item, UserContext.GetLoginUser(), UserContext.GetUserSessionID(), wh);
                    return list;
                });
                // An empty outcome, such as when no GUID matched, still gives the caller one
                // failure row.
                if (result.Count == 0)
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000283") });
                }
                // The log entry counts "Y" and "N" rows; the row added just above counts as one
                // failure.
                unity.Resolve<InvCommonMethod>().InventoryOperation(moveid, OperationType.MOVE, C.R("BaseInfoService_000302"), C.R("InvInfoService_000357"), string.Format(C.R("InvInfoService_000402"), result.Where(w => w.IS_OK == "Y").Count(), result.Where(w => w.IS_OK == "N").Count()), true, unity);
                // The status is set to Confirmed even when some lines failed. A non-empty return
                // string is an error and is added as an "N" row.
                var updatestate = invfunction.UpdateInvMoveStatus(moveid, InvMoveStatus.Confirmed, false, wh);
                if (!string.IsNullOrEmpty(updatestate))
                {
                    result.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + updatestate });
                }
            }
            catch (Exception e)
            {
                // Any exception, including the business checks above, ends the remaining steps.
                // The rows gathered so far are kept, and the message is added as one more "N" row.
                result.Add(new SyncResult { WH_ID = "", DATA_ID = moveid, DATA_LINE_ID = "", IS_OK = "N", ERROR_MSG = C.R("VAS_000288") + ":" + e.Message });

            }
            return result;
        }
        #endregion
    }
}
