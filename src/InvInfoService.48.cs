/*
 * Handles move orders (inv_move with their detail, serial, pick-detail and status rows) and pallet
 * detail rows for InvInfoService. It deletes move detail lines or individual serial rows, closes a
 * whole move, and removes lpn_detail rows. Each method resolves its repositories and a
 * UnitOfWork<scmwmsContext> from the container returned by UnityTool.GetUnityContainer(), stages
 * updates and deletes through the repositories, then calls Commit. After committing, the
 * delete-detail and close paths call InvFunction.UpdateInvMoveStatus to recompute the move's
 * status. Outcomes come back as SyncResult entries with IS_OK "Y" or "N", or as a message string
 * where an empty string means success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.TMS_VAS;
using SCM.WMS7.DTO.Other;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using Quantum.Framework;
using SCM.WMS7.Service.WMS_TMS;
using SCM.WMS7.Service.Common;
using Dapper;
using CommonMethod = SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service
{
    /// <summary> 
    /// 业务类,InvInfoService 的摘要说明 
    /// </summary> 
    public partial class InvInfoService : BaseService, IOutboundInfoService
    {

        #region 移库单删除操作
        /// <summary>
        /// 批量删除移库单明细
        /// </summary>
        /// <param name="keyValues">主键值组，省略时表示根据context条件批量删除</param>
        /// <returns>返回批量删除移库单明细响应对象</returns>
        public List<SyncResult> DeleteInvMoveDetail(List<object[]> keyValues)
        {
            // Every repository below comes from the same container, and the staged updates and
            // deletes are written by the Commit call on the resolved UnitOfWork.
            IWmsWorkContext UnityContext = UnityTool.GetUnityContainer();
            // 建立返回结果
            List<SyncResult> Result = new List<SyncResult>();
            var InvMoveCurd = UnityContext.Resolve<CrudRepository<inv_move>>();
            var InvMoveDetailCurd = UnityContext.Resolve<CrudRepository<inv_move_detail>>();
            var InvSerialCurd = UnityContext.Resolve<CrudRepository<inv_move_serial_detail>>();
            var sv_move_pick_detailCurd = UnityContext.Resolve<CrudRepository<inv_move_pick_detail>>();
            var sv_invmovestatusCurd = UnityContext.Resolve<CrudRepository<inv_move_status>>();
            var commit = UnityContext.Resolve<UnitOfWork<scmwmsContext>>();
            var InvCommonMethod = UnityContext.Resolve<InvCommonMethod>();
            var operationLog = UnityContext.Resolve<IOperationLogProcessor>();
            var InvFunc = UnityContext.Resolve<InvFunction>();
            foreach (var keyValue in keyValues)
            {
                // Each key selects one inv_move_detail row, and that row drives every change made
                // for this key.
                var TemoModel = InvMoveDetailCurd.GetByID(keyValue);
                //判断是否是新增状态
                if (!TemoModel.MOVE_STATUS_SC.Equals(InvMoveStatus.New))
                {
                    // A line no longer in the New status is reported as "N" with its line id and
                    // skipped, so nothing is changed for that key.
                    Result.Add(new SyncResult() { DATA_ID = TemoModel.MOVE_ID, DATA_LINE_ID = TemoModel.LINE_ID.ToString(), IS_OK = "N", ERROR_MSG = C.R("InboundInfoService_000028") });
                    continue;
                }
                // The header totals are adjusted only when the parent move is found; the serial
                // and detail rows are deleted in either case.
                var delInvMoveModel = InvMoveCurd.GetByID(TemoModel.MOVE_ID);

                if (delInvMoveModel != null)
                {
                    // The detail's gross weight is taken off the header total with
                    // CommonMethod.GetDecReduce, and a negative result is reset to 0. The net
                    // weight, volume and move quantity below follow the same pattern, so no header
                    // total is left below zero.
                    delInvMoveModel.TOTAL_GROSS_WGT = CommonMethod.GetDecReduce(delInvMoveModel.TOTAL_GROSS_WGT, TemoModel.TOTAL_GROSS_WGT);

                    if (delInvMoveModel.TOTAL_GROSS_WGT < 0)
                        delInvMoveModel.TOTAL_GROSS_WGT = 0;

                    delInvMoveModel.TOTAL_NET_WGT = CommonMethod.GetDecReduce(delInvMoveModel.TOTAL_NET_WGT, TemoModel.TOTAL_NET_WGT);

                    if (delInvMoveModel.TOTAL_NET_WGT < 0)
                        delInvMoveModel.TOTAL_NET_WGT = 0;

                    delInvMoveModel.TOTAL_VOLUME = CommonMethod.GetDecReduce(delInvMoveModel.TOTAL_VOLUME, TemoModel.TOTAL_VOLUME);

                    if (delInvMoveModel.TOTAL_VOLUME < 0)
                        delInvMoveModel.TOTAL_VOLUME = 0;

                    // The header's TOTAL_MOVE_QTY is reduced by the line's MOVE_QTY, not by a
                    // header-level field.
                    delInvMoveModel.TOTAL_MOVE_QTY = CommonMethod.GetDecReduce(delInvMoveModel.TOTAL_MOVE_QTY, TemoModel.MOVE_QTY);

                    if (delInvMoveModel.TOTAL_MOVE_QTY < 0)
                        delInvMoveModel.TOTAL_MOVE_QTY = 0;

                    InvMoveCurd.Update(delInvMoveModel);

                    operationLog.Log(new OperationInfo()
                    {
                        BussnessId = delInvMoveModel.MOVE_ID,
                        Operation = SCM.WMS7.Service.OperationLog.Operation.DeleteDetail,
                        OperationModule = OperationModule.MOVE,
                        Status = OperationStatus.Success
                    });
                }

                // Serial rows for this MOVE_ID and LINE_ID are removed together with the detail
                // line, so none of them stay attached to a deleted line.
                InvSerialCurd.BatchDelete(n => TemoModel.MOVE_ID.Equals(n.MOVE_ID) && TemoModel.LINE_ID.Equals(n.LINE_ID));
                InvMoveDetailCurd.Delete(keyValue);
                // The commit runs once per key, so keys already handled stay committed even if a
                // later key fails.
                commit.Commit();
                //重新计算确认状态
                string ResultStr = InvFunc.UpdateInvMoveStatus(TemoModel.MOVE_ID);
                if (!string.IsNullOrEmpty(ResultStr))
                {
                    Result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = TemoModel.MOVE_ID,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + ResultStr
                    });
                }
                else
                {
                    Result.Add(new SyncResult() { DATA_ID = TemoModel.MOVE_ID, DATA_LINE_ID = TemoModel.LINE_ID.ToString(), IS_OK = "Y", ERROR_MSG = "" });
                }
            }
            return Result;
        }

        #endregion  移库单删除操作

        #region 批量删除唯一码
        /// <summary>
        /// 批量删除唯一码
        /// </summary>
        /// <param name="keyValues">主键值组，省略时表示根据context条件批量删除</param>
        /// <returns>返回批量删除唯一码响应对象</returns>
        public List<SyncResult> DeleteInvMoveSerialDetail(List<string> keyValues)
        {
            // Only failures are added to this list, so a fully successful call returns an empty
            // list.
            List<SyncResult> results = new List<SyncResult>();
            IWmsWorkContext UnityContext = UnityTool.GetUnityContainer();
            CrudRepositoryBase CRB = UnityContext.Resolve<CrudRepositoryBase>();
            List<inv_move_serial_detail> serialdetals = CRB.GetByQuery<inv_move_serial_detail>(n => keyValues.Contains(n.GUID));
            // The move id comes from the first matched serial row, so detail lines are looked up
            // only within that one move.
            string moveID = serialdetals.FirstOrDefault().MOVE_ID;
            var inv_move = CRB.GetByID<inv_move>(moveID);
            var lineIDs = serialdetals.Select(n => n.LINE_ID).Distinct();
            // Only the detail lines of that move whose LINE_ID appears among the selected serial
            // rows are visited.
            foreach (var detail in CRB.GetByQuery<inv_move_detail>(n => n.MOVE_ID.Equals(moveID) && lineIDs.Contains(n.LINE_ID)))
            {
                if (detail.MOVE_STATUS_SC != CommonStatus.New)
                {
                    results.Add(new SyncResult()
                    {
                        DATA_ID = detail.MOVE_ID,
                        DATA_LINE_ID = detail.LINE_ID.ToString(),
                        IS_OK = "N",
                        ERROR_MSG = C.R("InvInfoService_000388")
                    });
                    continue;
                }
                // The serial rows picked for the current line decide how far its quantities drop.
                var tempserials = serialdetals.Where(n => n.LINE_ID == detail.LINE_ID).ToList();
                var tempGuids = tempserials.Select(n => n.GUID);
                // Each removed serial lowers SERIAL_QTY, MOVE_QTY and the header's TOTAL_MOVE_QTY
                // by one. For example, three serials on a line with MOVE_QTY 5 leave that line at
                // 2 and take 3 off the header.
                detail.SERIAL_QTY -= tempserials.Count();
                detail.MOVE_QTY -= (decimal)tempserials.Count();
                inv_move.TOTAL_MOVE_QTY -= (decimal)tempserials.Count();
                CRB.BatchDelete<inv_move_serial_detail>(n => tempGuids.Contains(n.GUID));
                // A line is deleted only when its quantity reaches exactly zero.
                if (detail.MOVE_QTY == 0)
                {
                    CRB.Delete<inv_move_detail>(detail);
                }
                // This check runs inside the loop after each line. When the header total reaches
                // zero, the move's status rows and the move itself are deleted.
                if (inv_move.TOTAL_MOVE_QTY == 0)
                {
                    CRB.Delete<inv_move_status>(d => moveID.Equals(d.ORDER_ID));
                    CRB.Delete<inv_move>(d => moveID.Equals(d.MOVE_ID));
                }
            }
            // A single commit at the end writes the changes for every line processed.
            UnityContext.Resolve<UnitOfWork<scmwmsContext>>().Commit();
            return results;
        }
        #endregion


        public string Closed(string moveid)
        {
            // Closes a move in three steps: its detail lines, then its pick-detail rows, then its
            // recomputed status. It returns an empty string on success, otherwise a message.
            var UnityContext = UnityTool.GetUnityContainer();

            var inv_moveCurd = UnityContext.Resolve<CrudRepository<inv_move>>();
            var inv_move_detailCurd = UnityContext.Resolve<CrudRepository<inv_move_detail>>();
            var inv_move_pick_detailCurd = UnityContext.Resolve<CrudRepository<inv_move_pick_detail>>();
            var InvFunction = UnityContext.Resolve<InvFunction>();
            var commit = UnityContext.Resolve<UnitOfWork<scmwmsContext>>();
            var result = new List<SyncResult>();

            try
            {
                var inv_moveModel = inv_moveCurd.GetByID(moveid);

                foreach (var item in inv_move_detailCurd.GetByQuery(q => q.MOVE_ID == moveid))
                {
                    // Any line with an allocated quantity stops the close. The method returns the
                    // move id, the line id and a message before the commit below is reached.
                    if (item.MOVE_ALLOCATED_QTY > 0)
                    {
                        return string.Format("{0},{1}," + C.R("InvInfoService_000389"), moveid, item.LINE_ID.ToString());
                    }
                    else
                    {
                        item.MOVE_STATUS_SC = InvMoveStatus.Closed;
                        inv_move_detailCurd.Update(item);
                    }
                }

                // Pick-detail rows of the move are also set to Closed, whatever their quantities.
                foreach (var item in inv_move_pick_detailCurd.GetByQuery(q => q.MOVE_ID == moveid))
                {
                    item.MOVE_STATUS_SC = InvMoveStatus.Closed;
                    inv_move_pick_detailCurd.Update(item);
                }

                UnityContext.Resolve<IOperationLogProcessor>().Log(new OperationInfo()
                {
                    BussnessId = inv_moveModel.MOVE_ID,
                    Operation = SCM.WMS7.Service.OperationLog.Operation.Close,
                    OperationModule = OperationModule.MOVE,
                    Status = OperationStatus.Success
                });
                // The changes are committed first, and the header status is then recomputed with
                // the Closed status and false passed to UpdateInvMoveStatus.
                commit.Commit();
                string ResultStr = InvFunction.UpdateInvMoveStatus(moveid, InvMoveStatus.Closed, false);
                if (!string.IsNullOrEmpty(ResultStr))
                {
                   result.Add(new SyncResult()
                    {
                        WH_ID = "",
                        DATA_ID = moveid,
                        DATA_LINE_ID = "",
                        IS_OK = "N",
                        ERROR_MSG = C.R("VAS_000273") + "," + C.R("VAS_000274") + ":" + ResultStr
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the try block is turned into a header-level "N" result
                // carrying the exception message.
                result.Add(new SyncResult()
                {
                    WH_ID = "",
                    DATA_ID = moveid,
                    DATA_LINE_ID = "",
                    IS_OK = "N",
                    ERROR_MSG = C.R("VAS_000288") + ":" + ex.Message
                });
            }
            
            // Failures are split by whether they carry a line id, which makes them line-level, or
            // an empty one, which makes them header-level.
            List<SyncResult> rlyerr = result.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID != "").ToList();
            List<SyncResult> rlyerr2 = result.Where(w => w.IS_OK == "N" && w.DATA_LINE_ID == "").ToList();
            if (rlyerr.Count > 0)
            {
                List<SyncResult> rly = result.Where(w => w.IS_OK == "Y" && w.DATA_LINE_ID != "").ToList();
                // When line-level failures exist, a summary is built from the counts of successful
                // and failed lines, with the line-level messages joined by ";" and the
                // header-level ones appended.
                return string.Format(C.R("VAS_000002") + ":{1}" + C.R("LineID") + "," + C.R("VAS_000276") + "{2}," + C.R("VAS_000274") + ":{3}", (result.Count - rlyerr2.Count), rly.Count, rlyerr.Count,
                    string.Join(";", rlyerr.Select(s => s.ERROR_MSG).ToArray()) + string.Join(";", rlyerr2.Select(s => s.ERROR_MSG).ToArray()));
            }
            else
            {
                if (rlyerr2.Count > 0)
                {
                    // With only header-level failures, their messages are joined by ";" and
                    // returned.
                    return string.Join(";", rlyerr2.Select(s => s.ERROR_MSG).ToArray());
                }
            }
            return "";
        }

        /// <summary>
        /// 删除托盘明细: the lpn_detail rows of the given keys (GUID), committed together
        /// </summary>
        public void DeleteLpnDetail(List<object[]> keyValues)
        {
            // Each key is deleted in turn, and one Commit(true) at the end writes all of the
            // deletions together.
            IWmsWorkContext unityContext = UnityTool.GetUnityContainer();
            var lpnDetailCrud = unityContext.Resolve<CrudRepository<lpn_detail>>();
            foreach (var keyValue in keyValues)
            {
                lpnDetailCrud.Delete(keyValue);
            }
            unityContext.Resolve<UnitOfWork<scmwmsContext>>().Commit(true);
        }
    }
}
