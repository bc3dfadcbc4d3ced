/*
 * Confirms a batch of inventory moves and then moves the remaining stock on each move's locations
 * to a pick-drop location. Each move DTO runs in its own read-committed transaction: it is loaded
 * into InvMoveService (and has its details added when isCreate is true), its still-unconfirmed
 * detail rows get their quantities and are auto-completed, and then any available stock left on
 * the same location, SKU and LPN goes into a new "OrderMove"/"LPNApart" move that
 * CreatMoveUnionConfirm creates and confirms. A failure rolls back only that move and adds an "N"
 * result carrying its MOVE_ID. Moves that succeed add nothing, so an empty list means every move
 * went through.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Infrastructure.SCM.Database;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Validate;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Owner;
using SCM.WMS7.Service.WhStructure;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Newtonsoft.Json;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;
using System.Linq.Expressions;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Validate;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Config;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Order;
using SCM.WMS7.Service.Owner;
using SCM.WMS7.Service.WhStructure;
using Infrastructure.SCM.Database;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.Business;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Extension;
using Quantum.FrameWorkCore.Log;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MIVETROService : BaseService, IMLILYService
    {
        #region 取消下架柜确认
        public List<SyncResult> InvMoveConfirm(List<InvMoveEditDTO> invMoves, bool isCreate = false)
        {
            List<SyncResult> syncResultList = new List<SyncResult>();
            var repository = _unity.Resolve<CrudRepository<location>>();
            // The pick-drop locations are looked up once for the whole batch, and only the first
            // one is used as the target of every follow-up move.
            List<location> Locations = repository.GetByQuery(x => x.LOC_USAGE_SC == "PickDropLoc", true, true);
            if (Locations == null || !Locations.Any())
            {
                // Returns before any move is touched, so no transaction is opened and no move is
                // changed.
                syncResultList.Add(new SyncResult() { IS_OK = "N", ERROR_MSG = "未找到货位用途为落选货位的货位" });
                return syncResultList;
            }
            foreach (var item in invMoves)
            {
                var invMoveService = _unity.Resolve<InvMoveService>();
                using (var transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    try
                    {
                        invMoveService.SetData(item, isCreate);
                        if (isCreate)
                        {
                            invMoveService.AddDetails(item.DETAILS);
                        }
                        var LineIds = item.DETAILS.Select(x => x.LINE_ID);
                        // Only detail rows that belong to this move, are below Confirmed status
                        // and whose LINE_ID appears in the DTO are picked, so lines that are
                        // already confirmed are skipped.
                        var nowLineids = _repo.GetByQuery<inv_move_detail>(n => n.MOVE_ID == item.MOVE_ID && n.MOVE_STATUS_SC < InvMoveStatus.Confirmed && LineIds.Contains(n.LINE_ID), true, false);
                        Dictionary<inv_move_detail, decimal> dtilQty = new Dictionary<inv_move_detail, decimal>();
                        foreach (var moveDetailitem in nowLineids)
                        {
                            // The quantity comes from the DTO line with the same LINE_ID. That
                            // line always exists because the query above filtered on those ids.
                            decimal? Qty = item.DETAILS.FirstOrDefault(x => x.LINE_ID == moveDetailitem.LINE_ID).MOVE_QTY;
                            dtilQty.Add(moveDetailitem, Convert.ToDecimal(Qty));
                        }
                        invMoveService.SetDetailQty(dtilQty);
                        //自动完成结果（空匹配）
                        invMoveService.AddComplatedDetailsBySearchInvDatas(item.DETAILS.Where(x => nowLineids.Select(w => w.LINE_ID).Contains(x.LINE_ID)).ToList());
                        LogEx.LogInfo(item.MOVE_ID + "移动完成");
                        var repository2 = _unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
                        var Locs = item.DETAILS.Select(x => x.LOC).ToList();
                        var Lpns = item.DETAILS.Select(x => x.LPN_ID).ToList();
                        var skus = item.DETAILS.Select(x => x.SKU_ID).ToList();
                        // The three Contains filters are checked independently, so a row can match
                        // a location from one line and an LPN from another. The per-line filter
                        // below narrows this back to exact triples.
                        List<vinv_lot_loc_lpn_case> Inv = repository2.GetByQuery(x => Locs.Contains(x.LOC) && skus.Contains(x.SKU_ID) && Lpns.Contains(x.LPN_ID) && x.AVAILABLE_QTY > 0, true, false).ToList();
                        LogEx.LogInfo("库存：" + JsonConvert.SerializeObject(Inv));
                        if (Inv != null && Inv.Any())
                        {
                            InvMoveEditDTO invMove = new InvMoveEditDTO();
                            invMove.WH_ID = item.WH_ID;
                            invMove.OWNER_ID = item.OWNER_ID;
                            invMove.SKU_OWNER_ID = item.OWNER_ID;
                            invMove.MOVE_MODE_SC = "OrderMove";
                            invMove.MOVE_TYPE_SC = "LPNApart";
                            invMove.DETAILS = new List<InvMoveDetailEditDTO>();
                            foreach (var Detailsitem in item.DETAILS)
                            {
                                // Keeps only the rows whose LOC, SKU_ID and LPN_ID all match this
                                // same detail line.
                                var InvlotLoc = Inv.Where(x => x.LOC == Detailsitem.LOC && x.SKU_ID == Detailsitem.SKU_ID && x.LPN_ID == Detailsitem.LPN_ID).ToList();
                                if (InvlotLoc != null && InvlotLoc.Any())
                                {
                                    InvMoveDetailEditDTO InvMoveDetailEditDTO = new InvMoveDetailEditDTO();
                                    // Adds up available quantity over every matching row. For
                                    // example, two lot rows with 3 and 5 available give a MOVE_QTY
                                    // of 8 for the whole LPN.
                                    InvMoveDetailEditDTO.MOVE_QTY = InvlotLoc.Sum(x => x.AVAILABLE_QTY);
                                    InvMoveDetailEditDTO.LOC = InvlotLoc.FirstOrDefault().LOC;
                                    InvMoveDetailEditDTO.TO_LOC = Locations.FirstOrDefault().LOC;
                                    InvMoveDetailEditDTO.LPN_ID = Detailsitem.LPN_ID;
                                    // The source and target LPN are the same, so the pallet is
                                    // moved as a unit to the drop location.
                                    InvMoveDetailEditDTO.TO_LPN_ID = Detailsitem.LPN_ID;
                                    InvMoveDetailEditDTO.SKU_ID = InvlotLoc.FirstOrDefault().SKU_ID;
                                    InvMoveDetailEditDTO.SKU_NAME = InvlotLoc.FirstOrDefault().SKU_NAME;
                                    InvMoveDetailEditDTO.OWNER_ID = InvlotLoc.FirstOrDefault().OWNER_ID;
                                    InvMoveDetailEditDTO.SKU_OWNER_ID = InvlotLoc.FirstOrDefault().OWNER_ID;
                                  
                                    invMove.DETAILS.Add(InvMoveDetailEditDTO);
                                }
                            }
                            LogEx.LogInfo("开始生成移动单并确认");
                            // If no detail line found stock, no follow-up move is created, but the
                            // transaction is still committed.
                            if (invMove.DETAILS.Any())
                            {
                                var moveSyncResult = this.CreatMoveUnionConfirm(invMove, true);
                                // Any returned entry counts as a failure. Its first message is
                                // thrown so that the catch rolls back both the confirmation and
                                // the follow-up move.
                                if (moveSyncResult.Any()) 
                                    throw new BusinessException(moveSyncResult.First().ERROR_MSG);
                            }
                        }
                        // The commit is only reached when every step above finished without
                        // throwing.
                        transaction.Commit();
                    }
                    catch (Exception e)
                    {
                        try
                        {
                            // The unit of work is reset before the rollback. An error during
                            // cleanup is only logged, so the original failure message is still
                            // what gets reported.
                            _unitofWork.Reset();
                            transaction.Rollback();
                        }
                        catch (Exception ex)
                        {
                            LogEx.LogDebug(ex.Message);
                        }
                        // The error is recorded and the loop goes on with the next move. Moves
                        // that were already committed stay in place.
                        syncResultList.Add(new SyncResult() { IS_OK = "N", DATA_ID = item.MOVE_ID, ERROR_MSG = e.Message });
                    }
                }
            }
            return syncResultList;
        }
        #endregion
    }
}
