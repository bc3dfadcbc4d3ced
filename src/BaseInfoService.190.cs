/*
 * Assigns a new target location to one move line, for its whole quantity or for a split-off part,
 * and then confirms the affected pick rows. The method checks its inputs, loads the move detail
 * and its pick details through repositories resolved from a container built for the call, and
 * updates or splits those rows. It commits through the unit of work and then passes the pick GUIDs
 * to _invInfoService.DetailConfirm. Every outcome, including any exception, comes back as a
 * JSON-serialized WebApiResult whose EXEC_RESULT is Y or N, so the caller gets nothing thrown.
 * This part of the partial class holds only this method.
 */
using AutoMapper;
using AutoMapper.Internal;
using Dapper;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.LogEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Interface;
using Quantum.PublicDefine;
using Quantum.Repository;
using SCM.Contract.WMS7.IService;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Home;
using SCM.WMS7.DTO.InventoryManage;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.OutboundManage;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Repository.LabelManage;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.wms;
using SCM.WMS7.Service.wms.InBoundManage;
using SCM.WMS7.Service.wms.InventoryManage;
using SCM.WMS7.Service.wms.OutboundManage;
using SCM.WMS7.Service.wms.ReplenishmentManage;
using SCM.WMS7.Service.wms.Statement;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    /// <summary>
    /// 基础信息服务实现类
    /// </summary>
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        public string ExecCancelOrderPutaway(string moveId,
            string lineId, string skuId, string toLoc, string qty, WHConfigQueryDTO wh)
        {
            ILocationService locationService = null;

            List<SyncResult> sync_Results = new List<SyncResult>();
            string ReturnString = string.Empty;
            var user = UserContext.GetLoginUser();
            // All repositories, the unit of work and the location service below are resolved from
            // this one container, which is obtained from wh by reference.
            var unity = UnityTool.GetUnityContainer(ref wh);

            var _moveCrud = unity.Resolve<CrudRepository<inv_move>>();
            var _inv_move_detailCrud = unity.Resolve<CrudRepository<inv_move_detail>>();
            var _inv_move_pick_detailCrud = unity.Resolve<CrudRepository<inv_move_pick_detail>>();
            var loc_Crud = unity.Resolve<CrudRepository<location>>();
            var uow = unity.Resolve<UnitOfWork<scmwmsContext>>();
            locationService = unity.Resolve<ILocationService>();
            // With automatic detection off, EF Core does not scan tracked entities for edits when
            // saving, so every changed row below is handed to Update or Insert explicitly.
            uow.DataContext.ChangeTracker.AutoDetectChangesEnabled = false;
            try
            {
                // Messages from every failed check are appended here, so one reply reports all
                // missing or invalid inputs together rather than only the first.
                string checkMess = string.Empty;

                if (moveId == null || string.IsNullOrWhiteSpace(moveId))
                {
                    checkMess += C.R("WebApiService_000328");
                }
                if (lineId == null || string.IsNullOrWhiteSpace(lineId))
                {
                    checkMess += C.R("WebApiService_000329");
                }
                if (toLoc == null || string.IsNullOrWhiteSpace(toLoc.Trim()))
                {
                    checkMess += C.R("WebApiService_000330");
                }
                else
                {
                    // The location is matched on the trimmed code, so surrounding spaces in toLoc
                    // do not cause a false not-found message.
                    var lc = WorkContextExtensions.CR(unity, loc_Crud)
                        .GetByQuery(s => s.LOC == toLoc.Trim(), true);
                    if (lc == null || lc.Count == 0)
                    {
                        checkMess += C.R("WebApiService_000331");
                    }
                }
                // qty is only checked for presence here; a non-numeric value fails later in
                // decimal.Parse and is reported through the catch block.
                if (qty == null || string.IsNullOrWhiteSpace(qty))
                {
                    checkMess += C.R("WebApiService_000332");
                }

                if (string.IsNullOrWhiteSpace(checkMess))
                {
                    // lineId must be an integer string; a value such as "2.5" throws
                    // FormatException, which the catch turns into an N reply.
                    decimal lineID = (decimal)int.Parse(lineId);
                    // Only a detail row with MOVE_STATUS_SC 20 qualifies; a line in any other
                    // status ends in the not-found reply further down.
                    var move_details = WorkContextExtensions.CR(unity, _inv_move_detailCrud)
                        .GetByQuery(s => s.MOVE_ID == moveId && s.LINE_ID == lineID && s.MOVE_STATUS_SC == 20, true);
                    // Pick details are loaded without a status filter and are filtered only by
                    // move and line.
                    var pick_details = WorkContextExtensions.CR(unity, _inv_move_pick_detailCrud)
                        .GetByQuery(s => s.MOVE_ID == moveId && s.LINE_ID == lineID, true);

                    if (move_details != null && move_details.Count > 0)
                    {
                        // Only the first matching detail is used.
                        var move_detail = move_details[0];
                        // Equal quantities take the whole line to the new location; a smaller qty
                        // splits the line; a larger one is rejected.
                        if (move_detail.MOVE_QTY == decimal.Parse(qty))
                        {
                            move_detail.TO_LOC = toLoc.Trim();
                            loc_Crud.GetByID(toLoc);
                            // The location strategy check runs on the detail's values with TO_LOC
                            // already set, before any Update is issued.
                            locationService.LocValidateCheck(toLoc, LocStrategyOperationType.Putaway, LocStrategyBusinessType.Move, new LocStrategyData()
                            {
                                Qty = move_detail.MOVE_QTY,
                                LpnId = move_detail.TO_LPN_ID,
                                CaseId = move_detail.TO_CASE_ID,
                                SkuId = move_detail.SKU_ID,
                                OwnerId = move_detail.OWNER_ID,
                                Loc = move_detail.TO_LOC,
                                KeyLot = move_detail.KEY_LOT,
                                OrderId = move_detail.MOVE_ID
                            }, null);
                            _inv_move_detailCrud.Update(move_detail);
                            pick_details.ForEach(s =>
                            {
                                s.TO_LOC = toLoc.Trim();
                                _inv_move_pick_detailCrud.Update(s);
                            });
                            // Commit runs before the confirmation call, so rows saved here are not
                            // undone if DetailConfirm fails; the catch block below does no
                            // rollback.
                            uow.Commit(true);

                            // Every pick row of the line is confirmed; the GUIDs are sent as one
                            // comma-separated string.
                            var guids = pick_details.Select(s => s.GUID).ToList();
                            if (guids.Count > 0)
                            {
                                string guidString = string.Join(",", guids.ToArray());
                                sync_Results = _invInfoService.DetailConfirm(move_detail.MOVE_ID, move_detail.LINE_ID.ToString(), guidString, null);
                                // Any failed sync result is raised as a BusinessException carrying
                                // its message, which the catch block turns into an N reply.
                                if (sync_Results.Any(a => a.IS_OK == "N"))
                                {
                                    throw new BusinessException(sync_Results.First(f => f.IS_OK == "N").ERROR_MSG);
                                }
                            }
                        }
                        else if (move_detail.MOVE_QTY > decimal.Parse(qty))
                        {
                            decimal newLineId = WorkContextExtensions.CR(unity, _inv_move_detailCrud)
                                .GetByQuery(s => s.MOVE_ID == moveId, true)
                                .Max(m => m.LINE_ID) + 1;

                            // The original detail's fields are copied into a fresh row, which then
                            // gets the new line, location and quantities.
                            var newDetail = CommonMethod.MapData<inv_move_detail, inv_move_detail>(move_detail, new inv_move_detail(), null, "", false, false, true, false);
                            newDetail.LINE_ID = newLineId;
                            newDetail.TO_LOC = toLoc.Trim();
                            loc_Crud.GetByID(toLoc);
                            newDetail.MOVE_QTY = decimal.Parse(qty);
                            // The allocated quantity of the new line is set equal to the moved
                            // quantity.
                            newDetail.MOVE_ALLOCATED_QTY = decimal.Parse(qty);
                            locationService.LocValidateCheck(toLoc, LocStrategyOperationType.Putaway, LocStrategyBusinessType.Move, new LocStrategyData()
                            {
                                Qty = newDetail.MOVE_QTY,
                                LpnId = newDetail.TO_LPN_ID,
                                CaseId = newDetail.TO_CASE_ID,
                                SkuId = newDetail.SKU_ID,
                                OwnerId = newDetail.OWNER_ID,
                                Loc = newDetail.TO_LOC,
                                KeyLot = newDetail.KEY_LOT,
                                OrderId = newDetail.MOVE_ID
                            }, null);
                            _inv_move_detailCrud.Insert(newDetail);

                            // The original line keeps the remainder; with MOVE_QTY 10 and qty 4,
                            // the new line holds 4 and the original drops to 6, and the allocated
                            // quantity drops by the same 4.
                            move_detail.MOVE_QTY -= decimal.Parse(qty);
                            move_detail.MOVE_ALLOCATED_QTY -= decimal.Parse(qty);
                            _inv_move_detailCrud.Update(move_detail);

                            decimal remainQty = decimal.Parse(qty);
                            var newGuids = new List<string>();
                            // Pick details are consumed in list order until qty is covered. For
                            // example, with picks of 3 and 5 and qty 4, the first pick is moved
                            // whole (3) and the second is split into a new pick of 1, leaving 4 on
                            // the original.
                            foreach (var pick in pick_details)
                            {
                                // Once remainQty reaches zero, the remaining picks are left
                                // unchanged on the original line.
                                if (remainQty > 0)
                                {
                                    var newPick = CommonMethod.MapData<inv_move_pick_detail, inv_move_pick_detail>(pick, new inv_move_pick_detail(), null, "", false, false, true, false);
                                    // The copied pick gets a fresh GUID so that it is a separate
                                    // row from its source.
                                    newPick.GUID = Guid.NewGuid().ToString("N");
                                    newPick.LINE_ID = newLineId;
                                    newPick.TO_LOC = toLoc.Trim();
                                    // A pick smaller than the remaining quantity is moved to the
                                    // new line in full.
                                    if (pick.MOVE_QTY < remainQty)
                                    {
                                        // The whole pick row is repointed to the new line; only
                                        // the last, partially used pick has its quantity reduced.
                                        remainQty -= CommonMethod.GetDecValue(pick.MOVE_QTY);
                                        pick.LINE_ID = newLineId;
                                        pick.TO_LOC = toLoc.Trim();
                                        _inv_move_pick_detailCrud.Update(pick);
                                        newGuids.Add(pick.GUID);
                                    }
                                    else
                                    {
                                        // This branch also covers a pick exactly equal to the
                                        // remainder: the new pick takes the whole amount and the
                                        // original is left with a quantity of 0.
                                        newPick.MOVE_QTY = remainQty;
                                        newGuids.Add(newPick.GUID);
                                        _inv_move_pick_detailCrud.Insert(newPick);
                                        pick.MOVE_QTY -= remainQty;
                                        _inv_move_pick_detailCrud.Update(pick);
                                        remainQty = 0;
                                    }
                                }
                            }
                            // Detail and pick changes for the split are saved together in this
                            // single commit, before confirmation.
                            uow.Commit(true);

                            if (newGuids.Count > 0)
                            {
                                string guidString = string.Join(",", newGuids.ToArray());
                                // Only the pick GUIDs now on the new line are confirmed, under the
                                // new line number; unlike the full-quantity path, wh is passed
                                // through here.
                                sync_Results = _invInfoService.DetailConfirm(moveId, newLineId.ToString(), guidString, wh);
                                if (sync_Results.Any(a => a.IS_OK == "N"))
                                {
                                    throw new BusinessException(sync_Results.First(f => f.IS_OK == "N").ERROR_MSG);
                                }
                            }
                        }
                        else
                        {
                            // Reached when qty exceeds the line's MOVE_QTY; nothing has been saved
                            // at this point.
                            ReturnString = JsonConvert.JsonSerializer(new WebApiResult()
                            {
                                EXEC_RESULT = "N",
                                ERROR_MSG = C.R("WebApiService_000333")
                            }, false);
                            return ReturnString;
                        }
                    }
                    else
                    {
                        // Reached when no detail with the given move, line and status exists.
                        ReturnString = JsonConvert.JsonSerializer(new WebApiResult()
                        {
                            EXEC_RESULT = "N",
                            ERROR_MSG = C.R("WebApiService_000333")
                        }, false);
                        return ReturnString;
                    }
                }
                else
                {
                    // Validation failed; the accumulated messages go back with the move id.
                    ReturnString = JsonConvert.JsonSerializer(new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        ID = moveId,
                        CHN_STATUS = C.R("VAS_000276"),
                        ERROR_MSG = checkMess
                    }, false);
                    return ReturnString;
                }
                // sync_Results is still empty when no picks were confirmed, so that case also
                // counts as success here.
                if (sync_Results.FirstOrDefault(f => f.IS_OK == "N") == null)
                {
                    // QTY echoes the caller's qty string as given, not a value parsed from it.
                    ReturnString = JsonConvert.JsonSerializer(new WebApiResult()
                    {
                        EXEC_RESULT = "Y",
                        ID = moveId,
                        STATUS = ReplenishmentStatus.Conmplete.ToString(),
                        CHN_STATUS = C.R("BaseInfoService_000302"),
                        QTY = qty.ToString()
                    }, false);
                }
                else
                {
                    ReturnString = JsonConvert.JsonSerializer(new WebApiResult()
                    {
                        EXEC_RESULT = "N",
                        ID = moveId,
                        CHN_STATUS = C.R("VAS_000276"),
                        ERROR_MSG = sync_Results[0].ERROR_MSG
                    }, false);
                }
            }
            catch (Exception ex)
            {
                // Parse errors, location check failures, repository errors and failed
                // confirmations all end here, with ex.Message appended to a fixed resource text.
                ReturnString = JsonConvert.JsonSerializer(new WebApiResult()
                {
                    EXEC_RESULT = "N",
                    ERROR_MSG = C.R("WebApiService_000334") + ex.Message
                }, false);
            }
            return ReturnString;
        }
    }
}
