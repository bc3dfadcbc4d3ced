/*
 * Builds inventory transaction rows (inv_trans) and drives the stored inventory update for
 * warehouse operations. ExecuteSpInventory copies one kind of operation record, chosen by the
 * objtype string, into an SP_INVENTORY_EXECUTE parameter set and checks it. It then hands the set
 * to ExecProcSpInventory, which turns it into one literal SQL statement. That statement is either
 * run at once on the open transaction, passed to a unit-of-work wrap, or appended to a caller's
 * batch. The Generate and Insert methods build receipt, QC and putaway transactions, mostly as a
 * negative "Sub" row at the source and a positive "Add" row at the destination. Those rows are
 * then added to a context, repository or wrap, and Notify is called on most paths.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Utils;
using Quantum.Framework;
using Quantum.Framework.DomainDriven;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.DynamicInventory;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Proc;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.GrayBoxMode.Loc;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Tools;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SCM.WMS7.Service.Common.EFEx;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;

namespace SCM.WMS7.Service.Common
{
    public partial class InvTransRecord
    {
        /// <summary>
        /// Lot list stored by SetInvLots; the reference passed in is kept as it is.
        /// </summary>
        private List<inv_lot> invLots;

        /// <summary>
        /// Fills spinventory from obj according to objtype, which must name obj's type because each
        /// case uses an as-cast and then reads members straight away (a mismatch gives null and a
        /// NullReferenceException). The set is then checked, the inventory statement is run or
        /// queued, and the gray box location may be updated. If spinventory is passed in, the
        /// caller's instance is changed in place and keeps every field set here.
        /// </summary>
        public void ExecuteSpInventory(UnitOfWork<scmwmsContext> _unitofWork, object obj, string objtype, string ischeckinv, string operationtype, decimal pqty, SP_INVENTORY_EXECUTE spinventory = null, bool isIgnoreId = false, StringBuilder updateSql = null, inv_lot invLot = null, InventoryExecuteType inventoryExecuteType = InventoryExecuteType.SINGLE_SKU_NORMAL, IWmsWorkContext unity = null, ILocationManager locationManager = null, location toLocation = null, UnitOfWorkWrap<scmwmsContext> newUnitofWork = null, string currentLot = null)
        {
            // A write-off does nothing here: no parameters are filled, no statement is built and
            // no gray box update is made.
            if (inventoryExecuteType == InventoryExecuteType.SINGLE_SKU_WRITE_OFF)
            {
                return;
            }

            // Without a caller-supplied set a fresh one is used, so every field not assigned below
            // keeps the type's default.
            if (spinventory == null)
            {
                spinventory = new SP_INVENTORY_EXECUTE();
            }

            // These three are filled only by the inv_move_pick_detail case and are read only by
            // the gray box step at the end; for every other objtype they reach Initialize as null.
            string skuId = null;
            string ownerId = null;
            InvKeyDTO invKey = null;

            // These two come from the arguments, but the qc_detail_history case overwrites both
            // further down.
            spinventory.P_IS_CHECK_INV = ischeckinv;
            spinventory.P_OPERATION_TYPE = operationtype;
            // Reclassification moves nothing out of the from side: with pqty 5 the set gets P_QTY
            // 0 and P_TO_QTY 5.
            if (inventoryExecuteType == InventoryExecuteType.SINGLE_SKU_RECLASSIFICATION)
            {
                spinventory.P_QTY = 0;
                spinventory.P_TO_QTY = pqty;
            }
            else if (inventoryExecuteType == InventoryExecuteType.SINGLE_SKU_ADD_BATCH)
            {
                // Adding a batch is the reverse split: with pqty 5, P_QTY is 5 and P_TO_QTY is 0.
                spinventory.P_QTY = pqty;
                spinventory.P_TO_QTY = 0;
            }
            else
            {
                // Every other type uses the same amount on both sides, so pqty 5 gives P_QTY 5 and
                // P_TO_QTY 5. The inv_otransfer_opick_detail case later replaces P_TO_QTY.
                spinventory.P_QTY = pqty;
                spinventory.P_TO_QTY = pqty;
            }

            // An objtype that no case matches leaves the from and to fields as the set already had
            // them. With a fresh set they are empty, so the checks after the switch throw "from
            // parameter error".
            switch (objtype)
            {
                case "receipt_detail_history":
                    // Receipt history has no separate destination, so from and to are built from
                    // the same record and differ only if a case below changes one side.
                    var modeltransview = obj as receipt_detail_history;
                    var tolot = modeltransview.LOT;
                    // For a negative quantity, meaning a receipt being taken back, the QC lot
                    // replaces the receipt lot when one is recorded. With pqty -3, LOT "A" and
                    // QC_LOT "Q", the statement uses lot "Q" on both sides.
                    if (pqty < 0 && !string.IsNullOrEmpty(modeltransview.QC_LOT))
                    {
                        tolot = modeltransview.QC_LOT;
                    }
                    // A lot given by the caller (e.g. the QC lot of the inspection) is the lot moved.
                    if (!string.IsNullOrEmpty(currentLot))
                    {
                        tolot = currentLot;
                    }

                    spinventory.P_USER_ID = modeltransview.UPDATED_BY;
                    spinventory.P_WH_ID = modeltransview.WH_ID;
                    spinventory.P_FROM_OWNER_ID = modeltransview.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = modeltransview.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = modeltransview.SKU_ID;
                    spinventory.P_FROM_LOT = tolot;
                    spinventory.P_FROM_KEY_LOT = modeltransview.KEY_LOT;
                    // A null LOC becomes an empty string, and the from-side check below then
                    // rejects it. A null LPN or case id instead becomes the placeholder "N/A",
                    // which passes that check.
                    spinventory.P_FROM_LOC = modeltransview.LOC == null ? "" : modeltransview.LOC;
                    spinventory.P_FROM_LPN_ID = modeltransview.LPN_ID == null ? "N/A" : modeltransview.LPN_ID;
                    spinventory.P_FROM_CASE_ID = modeltransview.CASE_ID == null ? "N/A" : modeltransview.CASE_ID;

                    spinventory.P_TO_OWNER_ID = modeltransview.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = modeltransview.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = modeltransview.SKU_ID;
                    spinventory.P_TO_LOT = tolot;
                    spinventory.P_TO_KEY_LOT = modeltransview.KEY_LOT;
                    spinventory.P_TO_LOC = modeltransview.LOC == null ? "" : modeltransview.LOC;
                    spinventory.P_TO_LPN_ID = modeltransview.LPN_ID == null ? "N/A" : modeltransview.LPN_ID;
                    spinventory.P_TO_CASE_ID = modeltransview.CASE_ID == null ? "N/A" : modeltransview.CASE_ID;

                    // Null measures and price become 0 here. Other cases copy them as they are, or
                    // leave them unset.
                    spinventory.P_VOLUME = modeltransview.VOLUME == null ? 0 : modeltransview.VOLUME;
                    spinventory.P_GROSS_WGT = modeltransview.GROSS_WGT == null ? 0 : modeltransview.GROSS_WGT;
                    spinventory.P_NET_WGT = modeltransview.NET_WGT == null ? 0 : modeltransview.NET_WGT;
                    spinventory.P_UNIT_PRICE = modeltransview.UNIT_PRICE == null ? 0 : modeltransview.UNIT_PRICE;
                    break;
                case "qc_detail_history":
                    // QC always runs as a transfer with the inventory check on, whatever
                    // operationtype and ischeckinv were passed.
                    var detailmodel = obj as qc_detail_history;
                    spinventory.P_OPERATION_TYPE = TransferStep.Transfer;
                    spinventory.P_IS_CHECK_INV = "Y";
                    spinventory.P_USER_ID = detailmodel.UPDATED_BY;
                    spinventory.P_WH_ID = detailmodel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = detailmodel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = detailmodel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = detailmodel.SKU_ID;
                    spinventory.P_FROM_LOT = detailmodel.LOT;
                    spinventory.P_FROM_KEY_LOT = detailmodel.KEY_LOT;
                    spinventory.P_FROM_LOC = detailmodel.LOC;
                    spinventory.P_FROM_LPN_ID = detailmodel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = detailmodel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = detailmodel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = detailmodel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = detailmodel.SKU_ID;
                    spinventory.P_TO_LOT = detailmodel.TO_LOT;
                    spinventory.P_TO_KEY_LOT = detailmodel.TO_KEY_LOT;
                    // If the QC record has no target location, the stock stays at its current
                    // location and only the lot, key lot, LPN and case change.
                    spinventory.P_TO_LOC = string.IsNullOrEmpty(detailmodel.TO_LOC) ? detailmodel.LOC : detailmodel.TO_LOC;
                    spinventory.P_TO_LPN_ID = detailmodel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = detailmodel.TO_CASE_ID;
                    break;
                case "putaway_task_detail":
                    var atdmodel = obj as putaway_task_detail;
                    spinventory.P_USER_ID = atdmodel.UPDATED_BY;
                    spinventory.P_WH_ID = atdmodel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = atdmodel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = atdmodel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = atdmodel.SKU_ID;
                    spinventory.P_FROM_LOT = atdmodel.LOT;
                    spinventory.P_FROM_KEY_LOT = atdmodel.KEY_LOT;
                    spinventory.P_FROM_LOC = atdmodel.LOC;
                    spinventory.P_FROM_LPN_ID = atdmodel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = atdmodel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = atdmodel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = atdmodel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = atdmodel.SKU_ID;
                    spinventory.P_TO_LOT = atdmodel.TO_LOT;
                    spinventory.P_TO_KEY_LOT = atdmodel.TO_KEY_LOT;
                    spinventory.P_TO_LOC = atdmodel.TO_LOC;
                    spinventory.P_TO_LPN_ID = atdmodel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = atdmodel.TO_CASE_ID;

                    spinventory.P_GROSS_WGT = atdmodel.GROSS_WGT;
                    spinventory.P_NET_WGT = atdmodel.NET_WGT;
                    spinventory.P_VOLUME = atdmodel.VOLUME;
                    spinventory.P_UNIT_PRICE = atdmodel.UNIT_PRICE;

                    // When a location manager is supplied, the planned to-location is replaced by
                    // what GetVirtualLoc returns for the from-LPN and that location. The location
                    // checks below then look at this replaced value.
                    if (locationManager != null)
                    {
                        spinventory.P_TO_LOC = locationManager.GetVirtualLoc(spinventory.P_FROM_LPN_ID, spinventory.P_TO_LOC);
                    }
                    break;
                case "inv_move_pick_detail":
                    var movepickmodel = obj as inv_move_pick_detail;
                    spinventory.P_USER_ID = movepickmodel.UPDATED_BY;
                    spinventory.P_WH_ID = movepickmodel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = movepickmodel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = movepickmodel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = movepickmodel.SKU_ID;
                    spinventory.P_FROM_LOT = movepickmodel.LOT;
                    spinventory.P_FROM_KEY_LOT = movepickmodel.KEY_LOT;
                    spinventory.P_FROM_LOC = movepickmodel.LOC;
                    spinventory.P_FROM_LPN_ID = movepickmodel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = movepickmodel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = movepickmodel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = movepickmodel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = movepickmodel.SKU_ID;
                    spinventory.P_TO_LOT = movepickmodel.LOT;
                    spinventory.P_TO_KEY_LOT = movepickmodel.KEY_LOT;
                    spinventory.P_TO_LOC = movepickmodel.TO_LOC;
                    spinventory.P_TO_LPN_ID = movepickmodel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = movepickmodel.TO_CASE_ID;

                    // The key of the source stock (lot, location, LPN, case), with owner and SKU,
                    // is kept for the gray box location update after the statement runs.
                    ownerId = movepickmodel.OWNER_ID;
                    skuId = movepickmodel.SKU_ID;
                    invKey = new InvKeyDTO(movepickmodel.LOT, movepickmodel.LOC, movepickmodel.LPN_ID, movepickmodel.CASE_ID);
                    break;
                case "inv_adj_detail":
                    var adjdetailmodel = obj as inv_adj_detail;
                    spinventory.P_USER_ID = adjdetailmodel.UPDATED_BY;
                    spinventory.P_WH_ID = adjdetailmodel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = adjdetailmodel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = adjdetailmodel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = adjdetailmodel.SKU_ID;
                    spinventory.P_FROM_LOT = adjdetailmodel.LOT;
                    spinventory.P_FROM_KEY_LOT = adjdetailmodel.KEY_LOT;
                    spinventory.P_FROM_LOC = adjdetailmodel.LOC;
                    spinventory.P_FROM_LPN_ID = adjdetailmodel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = adjdetailmodel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = adjdetailmodel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = adjdetailmodel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = adjdetailmodel.SKU_ID;
                    spinventory.P_TO_LOT = adjdetailmodel.LOT;
                    spinventory.P_TO_KEY_LOT = adjdetailmodel.KEY_LOT;
                    spinventory.P_TO_LOC = adjdetailmodel.LOC;
                    spinventory.P_TO_LPN_ID = adjdetailmodel.LPN_ID;
                    spinventory.P_TO_CASE_ID = adjdetailmodel.CASE_ID;
                    break;
                case "inv_transfer_pick_detail":
                    var transferPickModel = obj as inv_transfer_pick_detail;
                    spinventory.P_USER_ID = transferPickModel.UPDATED_BY;
                    spinventory.P_WH_ID = transferPickModel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = transferPickModel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = transferPickModel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = transferPickModel.SKU_ID;
                    spinventory.P_FROM_LOT = transferPickModel.LOT;
                    spinventory.P_FROM_KEY_LOT = transferPickModel.KEY_LOT;
                    spinventory.P_FROM_LOC = transferPickModel.LOC;
                    spinventory.P_FROM_LPN_ID = transferPickModel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = transferPickModel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = transferPickModel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = transferPickModel.SKU_OWNER_ID;
                    // A blank target SKU means the SKU is unchanged; a filled one turns the
                    // transfer into a SKU change.
                    spinventory.P_TO_SKU_ID = string.IsNullOrWhiteSpace(transferPickModel.TO_SKU_ID) ? transferPickModel.SKU_ID : transferPickModel.TO_SKU_ID;
                    spinventory.P_TO_LOT = transferPickModel.TO_LOT;
                    spinventory.P_TO_KEY_LOT = transferPickModel.TO_KEY_LOT;
                    spinventory.P_TO_LOC = transferPickModel.TO_LOC;
                    spinventory.P_TO_LPN_ID = transferPickModel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = transferPickModel.TO_CASE_ID;

                    // If the caller passed no lot, it is read without tracking by the from-lot.
                    // The result is stored back into the invLot parameter, which is local to this
                    // call.
                    if (invLot == null)
                    {
                        var lotid = transferPickModel.LOT;
                        invLot = _unitofWork.DataContext.inv_lot.AsNoTracking().FirstOrDefault(f => f.LOT == lotid);
                    }

                    // With no lot row found, volume, weights and price are not set and keep the
                    // values the set already had.
                    if (invLot == null)
                    {
                        break;
                    }
                    spinventory.P_VOLUME = invLot.VOLUME;
                    spinventory.P_NET_WGT = invLot.NET_WGT;
                    spinventory.P_GROSS_WGT = invLot.GROSS_WGT;
                    spinventory.P_UNIT_PRICE = invLot.UNIT_PRICE;
                    break;
                case "InvHoldEditDTO":
                    // A hold edit writes the same key on both sides, so it changes no location or
                    // lot and only carries the quantity.
                    var invholdEdit = obj as InvHoldEditDTO;
                    spinventory.P_USER_ID = invholdEdit.UPDATED_BY;
                    spinventory.P_WH_ID = invholdEdit.WH_ID;
                    spinventory.P_FROM_OWNER_ID = invholdEdit.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = invholdEdit.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = invholdEdit.SKU_ID;
                    spinventory.P_FROM_LOT = invholdEdit.LOT;
                    spinventory.P_FROM_KEY_LOT = invholdEdit.KEY_LOT;
                    spinventory.P_FROM_LOC = invholdEdit.LOC;
                    spinventory.P_FROM_LPN_ID = invholdEdit.LPN_ID;
                    spinventory.P_FROM_CASE_ID = invholdEdit.CASE_ID;
                    spinventory.P_TO_OWNER_ID = invholdEdit.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = invholdEdit.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = invholdEdit.SKU_ID;
                    spinventory.P_TO_LOT = invholdEdit.LOT;
                    spinventory.P_TO_KEY_LOT = invholdEdit.KEY_LOT;
                    spinventory.P_TO_LOC = invholdEdit.LOC;
                    spinventory.P_TO_LPN_ID = invholdEdit.LPN_ID;
                    spinventory.P_TO_CASE_ID = invholdEdit.CASE_ID;
                    break;
                case "shipping_pick_detail":
                    var pickModel = obj as shipping_pick_detail;
                    spinventory.P_USER_ID = pickModel.UPDATED_BY;
                    spinventory.P_WH_ID = pickModel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = pickModel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = pickModel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = pickModel.SKU_ID;
                    spinventory.P_FROM_LOT = pickModel.LOT;
                    spinventory.P_FROM_KEY_LOT = pickModel.KEY_LOT;
                    spinventory.P_FROM_LOC = pickModel.LOC;
                    spinventory.P_FROM_LPN_ID = pickModel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = pickModel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = pickModel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = pickModel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = pickModel.SKU_ID;
                    spinventory.P_TO_LOT = pickModel.LOT;
                    spinventory.P_TO_KEY_LOT = pickModel.KEY_LOT;
                    // A shipping pick keeps lot, key lot, owner and SKU; only the location, LPN
                    // and case change.
                    spinventory.P_TO_LOC = pickModel.TO_LOC;
                    spinventory.P_TO_LPN_ID = pickModel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = pickModel.TO_CASE_ID;
                    break;
                case "inv_otransfer_opick_detail":
                    {
                        var otranspickModel = obj as inv_otransfer_opick_detail;
                        spinventory.P_USER_ID = otranspickModel.UPDATED_BY;
                        spinventory.P_WH_ID = otranspickModel.WH_ID;
                        
                        spinventory.P_FROM_OWNER_ID = otranspickModel.OWNER_ID;
                        spinventory.P_FROM_SKU_OWNER_ID = otranspickModel.SKU_OWNER_ID;
                        spinventory.P_FROM_SKU_ID = otranspickModel.SKU_ID;
                        spinventory.P_FROM_LOT = otranspickModel.LOT;
                        spinventory.P_FROM_KEY_LOT = otranspickModel.KEY_LOT;
                        spinventory.P_FROM_LOC = otranspickModel.LOC;
                        spinventory.P_FROM_LPN_ID = otranspickModel.LPN_ID;
                        spinventory.P_FROM_CASE_ID = otranspickModel.CASE_ID;
                        // This is the only case whose owner, SKU owner and SKU can all differ
                        // between from and to.
                        spinventory.P_TO_OWNER_ID = otranspickModel.TO_OWNER_ID;
                        spinventory.P_TO_SKU_OWNER_ID = otranspickModel.TO_SKU_OWNER_ID;
                        spinventory.P_TO_SKU_ID = otranspickModel.TO_SKU_ID;
                        spinventory.P_TO_LOT = otranspickModel.TO_LOT;
                        spinventory.P_TO_KEY_LOT = otranspickModel.TO_KEY_LOT;
                        spinventory.P_TO_LOC = otranspickModel.TO_LOC;
                        spinventory.P_TO_LPN_ID = otranspickModel.TO_LPN_ID;
                        spinventory.P_TO_CASE_ID = otranspickModel.TO_CASE_ID;
                        // Replaces the to-quantity chosen by inventoryExecuteType. With pqty 10
                        // and TO_OTRANSFER_QTY 8, P_QTY stays 10 and P_TO_QTY becomes 8, so the
                        // two sides can move different amounts.
                        spinventory.P_TO_QTY = otranspickModel.TO_OTRANSFER_QTY;

                        // Unlike the transfer pick case, the looked-up lot goes into a separate
                        // local and the invLot parameter is left untouched.
                        inv_lot lot = invLot;
                        if (invLot == null)
                        {
                            var lotId = otranspickModel.LOT;
                            lot = _unitofWork.DataContext.inv_lot.AsNoTracking().FirstOrDefault(f => f.LOT == lotId);
                        }
                        if (lot == null)
                        {
                            break;
                        }
                        spinventory.P_VOLUME = lot.VOLUME;
                        spinventory.P_NET_WGT = lot.NET_WGT;
                        spinventory.P_GROSS_WGT = lot.GROSS_WGT;
                        spinventory.P_UNIT_PRICE = lot.UNIT_PRICE;
                        break;
                    }
                case "inv_move_detail":
                    // This objtype string is paired with the edit DTO, not an entity, so callers
                    // must pass an InvMoveDetailEditDTO.
                    var invMoveDetail = obj as InvMoveDetailEditDTO;
                    spinventory.P_USER_ID = invMoveDetail.UPDATED_BY;
                    spinventory.P_FROM_CASE_ID = invMoveDetail.CASE_ID;
                    spinventory.P_FROM_KEY_LOT = invMoveDetail.KEY_LOT;
                    spinventory.P_FROM_LOC = invMoveDetail.LOC;
                    spinventory.P_FROM_LOT = invMoveDetail.LOT;
                    spinventory.P_FROM_LPN_ID = invMoveDetail.LPN_ID;
                    spinventory.P_FROM_OWNER_ID = invMoveDetail.OWNER_ID;
                    spinventory.P_FROM_SKU_ID = invMoveDetail.SKU_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = invMoveDetail.SKU_OWNER_ID;
                    // A move keeps lot, key lot, owner and SKU; the location, LPN and case are
                    // taken from the TO_ fields.
                    spinventory.P_TO_KEY_LOT = invMoveDetail.KEY_LOT;
                    spinventory.P_TO_CASE_ID = invMoveDetail.TO_CASE_ID;
                    spinventory.P_TO_LOC = invMoveDetail.TO_LOC;
                    spinventory.P_TO_LOT = invMoveDetail.LOT;
                    spinventory.P_TO_LPN_ID = invMoveDetail.TO_LPN_ID;
                    spinventory.P_TO_OWNER_ID = invMoveDetail.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = invMoveDetail.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = invMoveDetail.SKU_ID;
                    spinventory.P_WH_ID = invMoveDetail.WH_ID;
                    break;
                case "vas_pick_detail":
                    var vasPickModel = obj as vas_pick_detail;
                    spinventory.P_USER_ID = vasPickModel.UPDATED_BY;
                    spinventory.P_WH_ID = vasPickModel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = vasPickModel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = vasPickModel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = vasPickModel.SKU_ID;
                    spinventory.P_FROM_LOT = vasPickModel.LOT;
                    spinventory.P_FROM_KEY_LOT = vasPickModel.KEY_LOT;
                    spinventory.P_FROM_LOC = vasPickModel.LOC;
                    spinventory.P_FROM_LPN_ID = vasPickModel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = vasPickModel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = vasPickModel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = vasPickModel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = vasPickModel.SKU_ID;
                    spinventory.P_TO_LOT = vasPickModel.LOT;
                    spinventory.P_TO_KEY_LOT = vasPickModel.KEY_LOT;
                    // A VAS pick keeps lot and SKU and changes only the location, LPN and case.
                    spinventory.P_TO_LOC = vasPickModel.TO_LOC;
                    spinventory.P_TO_LPN_ID = vasPickModel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = vasPickModel.TO_CASE_ID;

                    break;
                case "vas_finish_detail":
                    var vasFinishModel = obj as vas_finish_detail;
                    spinventory.P_USER_ID = vasFinishModel.UPDATED_BY;
                    spinventory.P_WH_ID = vasFinishModel.WH_ID;
                    spinventory.P_FROM_OWNER_ID = vasFinishModel.OWNER_ID;
                    spinventory.P_FROM_SKU_OWNER_ID = vasFinishModel.SKU_OWNER_ID;
                    spinventory.P_FROM_SKU_ID = vasFinishModel.SKU_ID;
                    spinventory.P_FROM_LOT = vasFinishModel.LOT;
                    spinventory.P_FROM_KEY_LOT = vasFinishModel.KEY_LOT;
                    spinventory.P_FROM_LOC = vasFinishModel.LOC;
                    spinventory.P_FROM_LPN_ID = vasFinishModel.LPN_ID;
                    spinventory.P_FROM_CASE_ID = vasFinishModel.CASE_ID;
                    spinventory.P_TO_OWNER_ID = vasFinishModel.OWNER_ID;
                    spinventory.P_TO_SKU_OWNER_ID = vasFinishModel.SKU_OWNER_ID;
                    spinventory.P_TO_SKU_ID = vasFinishModel.SKU_ID;
                    // A VAS finish may put the stock into a different lot and key lot, but it
                    // keeps owner and SKU.
                    spinventory.P_TO_LOT = vasFinishModel.TO_LOT;
                    spinventory.P_TO_KEY_LOT = vasFinishModel.TO_KEY_LOT;
                    spinventory.P_TO_LOC = vasFinishModel.TO_LOC;
                    spinventory.P_TO_LPN_ID = vasFinishModel.TO_LPN_ID;
                    spinventory.P_TO_CASE_ID = vasFinishModel.TO_CASE_ID;

                    // This case always queries the lot by the from-lot and does not use the invLot
                    // argument. If no row is found, the measures keep their previous values.
                    var vasLotId = vasFinishModel.LOT;
                    var vasLot = _unitofWork.DataContext.inv_lot.AsNoTracking().FirstOrDefault(f => f.LOT == vasLotId);
                    if (vasLot != null)
                    {
                        spinventory.P_VOLUME = vasLot.VOLUME;
                        spinventory.P_NET_WGT = vasLot.NET_WGT;
                        spinventory.P_GROSS_WGT = vasLot.GROSS_WGT;
                        spinventory.P_UNIT_PRICE = vasLot.UNIT_PRICE;
                    }
                    break;
            }

            // With isIgnoreId, an LPN id is dropped (set to "N/A") on each side whose location has
            // IS_LOSE_ID "Y". This applies only to the listed objtypes; others keep their LPN ids.
            if (isIgnoreId)
            {
                var typeArray = new List<string>()
                {
                    "receipt_detail_history",
                    "putaway_task_detail",
                    "qc_detail_history",
                    "inv_move_pick_detail",
                    "inv_transfer_pick_detail",
                    "inv_otransfer_opick_detail",
                    "inv_move_detail"
                };

                if (typeArray.Contains(objtype))
                {
                    // Only putaway and QC look at the source location; the other listed types
                    // replace only the destination LPN.
                    if (new List<string>() { "putaway_task_detail", "qc_detail_history" }.Contains(objtype))
                    {
                        var fromLoc = _unitofWork.DataContext.locations.AsNoTracking().FirstOrDefault(f => f.LOC == spinventory.P_FROM_LOC);
                        if (fromLoc != null && fromLoc.IS_LOSE_ID == "Y")
                        {
                            spinventory.P_FROM_LPN_ID = "N/A";
                        }
                    }

                    // A toLocation passed by the caller is used as it is, without checking that it
                    // matches P_TO_LOC, and this saves one query.
                    var toLoc = toLocation ?? _unitofWork.DataContext.locations.AsNoTracking().FirstOrDefault(f => f.LOC == spinventory.P_TO_LOC);
                    if (toLoc != null && toLoc.IS_LOSE_ID == "Y")
                    {
                        spinventory.P_TO_LPN_ID = "N/A";
                    }
                }
            }

            // The from side must be complete before anything is run. Any empty lot, key lot,
            // location, LPN or case id stops the call with an exception, so nothing is executed or
            // queued.
            if (string.IsNullOrEmpty(spinventory.P_FROM_LOT) ||
                string.IsNullOrEmpty(spinventory.P_FROM_KEY_LOT) ||
                string.IsNullOrEmpty(spinventory.P_FROM_LOC) ||
                string.IsNullOrEmpty(spinventory.P_FROM_LPN_ID) ||
                string.IsNullOrEmpty(spinventory.P_FROM_CASE_ID))
            {
                throw new Exception("from parameter error");
            }

            // On the to side only the location, LPN and case are required; an empty to-lot or
            // to-key-lot is let through.
            if (string.IsNullOrEmpty(spinventory.P_TO_LOC) ||
                string.IsNullOrEmpty(spinventory.P_TO_LPN_ID) ||
                string.IsNullOrEmpty(spinventory.P_TO_CASE_ID) )
            {
                throw new Exception("to parameter error");
            }

            // Both SKU owner ids are required even though most cases copy the same value into
            // both.
            if (string.IsNullOrEmpty(spinventory.P_FROM_SKU_OWNER_ID) || string.IsNullOrEmpty(spinventory.P_TO_SKU_OWNER_ID))
            {
                throw  new Exception("Sku Owner Id parameter error");
            }

            // A record with no updater is attributed to the user logged into the current session.
            if (string.IsNullOrEmpty(spinventory.P_USER_ID))
            {
                spinventory.P_USER_ID = UserSession.UserContext.GetLoginUser().UserID;
            }

            // Runs now, or queues through newUnitofWork or updateSql; the gray box step below
            // follows in the same call either way.
            ExecProcSpInventory(_unitofWork, spinventory, updateSql, newUnitofWork);

            // The gray box update runs only when a work context is given, obj implements the gray
            // box transaction interface and the operation is a move confirm. It passes the
            // physical from and to locations taken from obj.
            if (unity != null && obj is Model.GrayBoxMode.IGrayBoxModeTransaction)
            {
                var gb = (Model.GrayBoxMode.IGrayBoxModeTransaction)obj;
                if (StringExtensions.IsIn(operationtype, InvOperationType.MoveConfirm))
                {
                    var gbLoc = unity.Resolve<IGrayBoxModeLocManager>();
                    gbLoc.Initialize(ownerId, skuId, invKey);
                    gbLoc.UpdatePhysicsActualLoc(gb.GetFromPhysicsActualLoc(), gb.GetToPhysicsActualLoc());
                }
            }
        }

        /// <summary>
        /// Returns 1 after the statement has been handled and 0 without doing anything when T is
        /// not SP_INVENTORY_EXECUTE. The type is checked by its Name string only.
        /// </summary>
        private int ExecProcSpInventory<T>(
            UnitOfWork<scmwmsContext> _unitofWork,
            T model,
            StringBuilder updateSql,
            UnitOfWorkWrap<scmwmsContext> newUnitofWork = null)
        {
            var modelName = typeof(T).Name;
            var sql = string.Empty;
            if (modelName == "SP_INVENTORY_EXECUTE")
            {
                try
                {
                    // The statement is built from a new SP_INVENTORY_EXECUTE filled by MapData
                    // from model, not from model itself.
                    var modelOP =
                    CommonMethod.MapData<T, SP_INVENTORY_EXECUTE>(model, new SP_INVENTORY_EXECUTE(), null, "", false,
                        false, true);
                    // The SQL text comes from DBSql and contains @NAME markers; each marker is
                    // replaced below by the literal value of the property with that name.
                    sql = DBSql.GetUpdateInventorySql();
                    var paramValues = new Dictionary<string, string>();
                    // Only string, decimal and nullable decimal properties become values; markers
                    // for properties of any other type stay in the SQL unchanged.
                    foreach (var p in modelOP.GetType().GetProperties())
                    {
                        if (p.PropertyType == typeof(string))
                        {
                            var val = p.GetValue(modelOP, null);
                            // Strings are quoted, with backslashes doubled and single quotes
                            // doubled. A value O'Ne\x becomes 'O''Ne\\x', and null becomes ''.
                            var tempval = val == null ? "''" : "'" + val.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
                            paramValues[p.Name] = tempval;
                        }

                        if (p.PropertyType == typeof(decimal) || p.PropertyType == typeof(decimal?))
                        {
                            var val = p.GetValue(modelOP, null);
                            // A null decimal is written as 0, so 0 and null cannot be told apart
                            // in the statement.
                            var tempval = val == null ? 0 : (decimal)val;
                            paramValues[p.Name] = tempval.ToString();
                        }
                    }

                    if (paramValues.Count > 0)
                    {
                        // Names are tried longest first because the regex alternation takes the
                        // first alternative that matches. With names P_A and P_A_ID, "@P_A_ID"
                        // must match the longer name and not be read as @P_A followed by "_ID".
                        var pattern = "@(" + string.Join("|", paramValues.Keys.OrderByDescending(k => k.Length).Select(k => Regex.Escape(k))) + ")";
                        // A marker whose name is not in the dictionary is left as found (m.Value).
                        sql = Regex.Replace(sql, pattern, m => paramValues.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
                    }

                    // Logs the statement with every value already filled in.
                    LogEx.LogInfo("ExecuteSpInventorySql:" + sql);
                    // Only one route is taken. A wrap takes priority over a batch, and a batch
                    // takes priority over running the statement now.
                    if (newUnitofWork != null)
                    {
                        newUnitofWork.UpdateInventory(modelOP, sql);
                    }
                    else if (updateSql != null)
                    {
                        // Batched statements are separated by ";"; the caller owns the
                        // StringBuilder and must run its contents.
                        updateSql.Append(sql + ";");
                    }
                    else
                    {
                        // Running now requires an open database transaction, and the statement
                        // uses that transaction's connection and transaction object.
                        if (_unitofWork.DataContext.Database.CurrentTransaction != null)
                        {
                            _unitofWork.DataContext.Connection.Execute(sql, null
                                , _unitofWork.DataContext.Database.CurrentTransaction.GetDbTransaction());
                        }
                        else
                        {
                            // This exception is caught by the handler below like any other failure
                            // and is rethrown as a business exception.
                            throw new Exception("ExecuteSpInventory CurrentTransaction is null");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including those thrown inside this try, is written to the
                    // text log with the statement and the serialized exception before being
                    // rethrown.
                    CommonMethod.InsertTxt(C.R("Common_000084") + sql, "", false);
                    CommonMethod.InsertTxt(C.R("Common_000085") + JsonConvert.SerializeObject(ex), "", false);
                    // The message is passed through StringHelper.GetStrFirst with the marker
                    // "ORA-06512" and rethrown as a BusinessException; the original exception is
                    // not attached.
                    if (ex.Message != null)
                    {
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(StringHelper.GetStrFirst(ex.Message, "ORA-06512"));
                    }
                    else
                    {
                        throw ex;
                    }
                }

                // The 1 is returned only when no exception was thrown on any of the three routes.
                return 1;
            }

            // Any other model type falls through to here without building or running SQL.
            return 0;
        }

        #region ---------receipt----------

        /// <summary>
        /// 生成入库交易
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="detailmodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="sourcetranstype"></param>
        /// <param name="reiecvingqty"></param>
        /// <param name="sysSetting"></param>
        /// <returns></returns>
        public inv_trans GenerateReceiptInvTran(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            receipt_detail detailmodel, receipt_detail_history rdhmodel, string sourcetranstype, decimal reiecvingqty = 0, CacheSysSetting sysSetting = null, List<string> tranIds = null)
        {
            // Without a context the global container is used, so the generator and setting lookups
            // still work.
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            var conditionModel = unity.Resolve<WHConfigQueryDTO>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();

            // A receipt add always uses the receipt date. Any other source type uses the receipt
            // date only when setting "SYS-10047" exists with VALUE "Y", and the current time
            // otherwise.
            DateTime? trandate = null;
            if (sourcetranstype.Equals("ReceiptAdd"))
            {
                trandate = rdhmodel.RECEIPT_DATE;
            }
            else
            {
                sys_setting isSettingSynCWE = null;
                if (sysSetting != null)
                {
                    // A cached setting set passed by the caller is read first, which avoids a
                    // lookup through CacheMethod per row.
                    isSettingSynCWE = sysSetting.GetSetting("SYS-10047");
                }
                else
                {
                    isSettingSynCWE = CacheMethod.GetSysSetting("SYS-10047", unity);
                }
                trandate = isSettingSynCWE != null && "Y".Equals(isSettingSynCWE.VALUE) ? rdhmodel.RECEIPT_DATE : DateTime.Now;
            }

            // If tranIds is given, its first entry is the id and nothing is generated. Only
            // "ReceiptAdd" gives a positive quantity: RECEIVED_QTY 10 with reiecvingqty 0 gives
            // 10, and "ReceiptSub" with reiecvingqty 4 gives -4. A null trans date becomes
            // 1900-01-01. For "ReceiptSub" a recorded QC_LOT replaces LOT on both sides.
            // sourcetranstype must not be null because Equals is called on it.
            var modelInvTranAdd = new inv_trans()
            {
                TRANS_ID = tranIds == null ? nextNumGenService.GenNextNumStr("INV_TRANS", conditionModel) : tranIds[0],
                WH_ID = rdhmodel.WH_ID,
                TRANS_TYPE = TransType.IN,
                SOURCE_TRANS_TYPE = sourcetranstype,
                TRANS_DATE = trandate ?? DateTime.Parse("1900-01-01"),
                OWNER_ID = rdhmodel.OWNER_ID,
                SKU_OWNER_ID = rdhmodel.SKU_OWNER_ID,
                SKU_ID = rdhmodel.SKU_ID,
                FROM_LOT = sourcetranstype.Equals("ReceiptSub") && !string.IsNullOrEmpty(rdhmodel.QC_LOT) ? rdhmodel.QC_LOT : rdhmodel.LOT,
                FROM_LOC = rdhmodel.LOC,
                FROM_LPN_ID = rdhmodel.LPN_ID,
                FROM_CASE_ID = rdhmodel.CASE_ID,
                FROM_KEY_LOT = rdhmodel.KEY_LOT,
                TO_LOT = sourcetranstype.Equals("ReceiptSub") && !string.IsNullOrEmpty(rdhmodel.QC_LOT) ? rdhmodel.QC_LOT : rdhmodel.LOT,
                TO_LOC = rdhmodel.LOC,
                TO_LPN_ID = rdhmodel.LPN_ID,
                TO_CASE_ID = rdhmodel.CASE_ID,
                TO_KEY_LOT = rdhmodel.KEY_LOT,
                FROM_TABLE = "RECEIPT_DETAIL_HISTORY",
                DOC_ID = rdhmodel.GUID,
                DOC_LINE_ID = null,
                STATUS = "OK",

                TRANS_QTY =
           (sourcetranstype.Equals("ReceiptAdd") ? 1 : -1) *
            (reiecvingqty == 0
            ? rdhmodel.RECEIVED_QTY
            : reiecvingqty),
                PACK_ID = rdhmodel.PACK_ID,
                UOM_ID = rdhmodel.UOM_ID,
                EA_UOM_ID = rdhmodel.EA_UOM_ID,
                PACK_QTY = rdhmodel.PACK_QTY,
                VOLUME = rdhmodel.VOLUME,
                GROSS_WGT = rdhmodel.GROSS_WGT,
                NET_WGT = rdhmodel.NET_WGT,
                UNIT_PRICE = rdhmodel.UNIT_PRICE,
                LOT_ATTR01 = rdhmodel.LOT_ATTR01,
                LOT_ATTR02 = rdhmodel.LOT_ATTR02,
                LOT_ATTR03 = rdhmodel.LOT_ATTR03,
                LOT_ATTR04 = rdhmodel.LOT_ATTR04,
                LOT_ATTR05 = rdhmodel.LOT_ATTR05,
                LOT_ATTR06 = rdhmodel.LOT_ATTR06,
                LOT_ATTR07 = rdhmodel.LOT_ATTR07,
                LOT_ATTR08 = rdhmodel.LOT_ATTR08,
                LOT_ATTR09 = rdhmodel.LOT_ATTR09,
                LOT_ATTR10 = rdhmodel.LOT_ATTR10,
                LOT_ATTR11 = rdhmodel.LOT_ATTR11,
                LOT_ATTR12 = rdhmodel.LOT_ATTR12,
                LOT_ATTR13 = rdhmodel.LOT_ATTR13,
                LOT_ATTR14 = rdhmodel.LOT_ATTR14,
                LOT_ATTR15 = rdhmodel.LOT_ATTR15,
                LOT_ATTR16 = rdhmodel.LOT_ATTR16,
                LOT_ATTR17 = rdhmodel.LOT_ATTR17,
                LOT_ATTR18 = rdhmodel.LOT_ATTR18,
                LOT_ATTR19 = rdhmodel.LOT_ATTR19,
                LOT_ATTR20 = rdhmodel.LOT_ATTR20,
                LOT_ATTR21 = rdhmodel.LOT_ATTR21,
                LOT_ATTR22 = rdhmodel.LOT_ATTR22,
                LOT_ATTR23 = rdhmodel.LOT_ATTR23,
                LOT_ATTR24 = rdhmodel.LOT_ATTR24,
                LOT_ATTR25 = rdhmodel.LOT_ATTR25,
                LOT_ATTR26 = rdhmodel.LOT_ATTR26,
                LOT_ATTR27 = rdhmodel.LOT_ATTR27,
                LOT_ATTR28 = rdhmodel.LOT_ATTR28,
                LOT_ATTR29 = rdhmodel.LOT_ATTR29,
                LOT_ATTR30 = rdhmodel.LOT_ATTR30,
                FACTORY_CODE = rdhmodel.FACTORY_CODE,
                STORAGE_LOCATION = rdhmodel.STORAGE_LOCATION,
                SKU_PROPERTY = rdhmodel.SKU_PROPERTY,
                RECEIPT_LINE_ID = rdhmodel.RECEIPT_LINE_ID,
                RECEIPT_ID = rdhmodel.RECEIPT_ID,
                RECEIPT_DATE = rdhmodel.RECEIPT_DATE,
                EXTERNAL_LOT = rdhmodel.EXTERNAL_LOT,
                PRODUCE_DATE = rdhmodel.PRODUCE_DATE,
                EXPIRE_DATE = rdhmodel.EXPIRE_DATE,
                LOT_PACK_ID = rdhmodel.PACK_ID,
                VENDOR_ID = rdhmodel.VENDOR_ID,
                EXTERNAL_ORDER_ID = detailmodel == null ? "" : detailmodel.EXTERNAL_RECEIPT_ID,
                FIRST_RECEIPT_DATE = rdhmodel.FIRST_RECEIPT_DATE
            };

            // The row is passed to AutoFillModelData after every field is set, and then returned
            // without being stored.
            CommonMethod.AutoFillModelData(modelInvTranAdd, unity);
            return modelInvTranAdd;
        }



        /// <summary>
        /// 收货交易: 生成一条收货交易(GenerateReceiptInvTran)并保存, 返回交易号;
        /// 有工作单元时加入其上下文, 否则直接写入
        /// </summary>
        public string InsertReceiptInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            receipt_detail detailmodel, receipt_detail_history rdhmodel, string sourcetranstype = "ReceiptAdd", decimal reiecvingqty = 0, CacheSysSetting sysSetting = null)
        {
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            // Builds the row with a freshly generated id, because no tranIds list is passed here.
            var invTran = GenerateReceiptInvTran(unity, _unitofWork, detailmodel, rdhmodel, sourcetranstype, reiecvingqty, sysSetting);
            // With a unit of work, the row is only added to the context and is saved when the
            // caller saves that context. Without one, it is inserted at once through the
            // repository.
            if (_unitofWork != null)
            {
                _unitofWork.DataContext.inv_trans.Add(invTran);
            }
            else
            {
                unity.Resolve<CrudRepository<inv_trans>>().Insert(invTran);
            }
            // Notify is called on both paths, even though on the first path the row is not yet
            // saved.
            Notify(unity, invTran);
            return invTran.TRANS_ID;
        }

        /// <summary>
        /// Inserts the whole list through the wrap in one call; a null or empty list does nothing,
        /// and the wrap is never touched in that case.
        /// </summary>
        public void SubmitReceiptInvTrans(UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap, List<inv_trans> invTrans)
        {
            if (invTrans == null || invTrans.Count == 0)
            {
                return;
            }

            unitOfWorkWrap.Insert(invTrans);
        }

        /// <summary>The same without a wrap: the transactions are inserted through the context's repository.</summary>
        public void SubmitReceiptInvTrans(IWmsWorkContext unity, List<inv_trans> invTrans)
        {
            if (invTrans == null || invTrans.Count == 0)
            {
                return;
            }

            // Inserts one row at a time through the repository, in list order.
            var repository = unity.Resolve<CrudRepository<inv_trans>>();
            invTrans.ForEach(n => repository.Insert(n));
        }

        /// <summary>
        /// Replaces the held list; passing null clears it.
        /// </summary>
        public void SetInvLots(List<inv_lot> invLots)
        {
            this.invLots = invLots;
        }

        /// <summary>
        /// 质检入库交易
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="detailmodel"></param>
        /// <param name="rdhmodel"></param>
        /// <param name="qcqty"></param>
        /// <param name="_unitofWorkWrap"></param>
        public void InsertQcInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            qc_detail detailmodel, qc_detail_history rdhmodel, lot_attribute toLot, decimal qcqty = 0, UnitOfWorkWrap<scmwmsContext> _unitofWorkWrap = null)
        {
            // Sign for the row that takes stock out of the QC source.
            var minusNum = -1;
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }

            var nextNumGenService = unity.Resolve<NextNumGenService>();

            var invTranList = new List<inv_trans>();
            // The QC header is read only to fill EXTERNAL_ORDER_ID; if it is missing, an empty
            // string is used.
            var qc = unity.Resolve<CrudRepository<qc>>().GetByID(detailmodel.QC_ID);
            // Two ids are generated in one call for this warehouse. The first goes to the Sub row
            // and the last to the Add row, so both must be present in the result.
            var transId = nextNumGenService.GenNextNumStr("INV_TRANS", 2, null, CommonMethod.GetWh(unity));

            //加1个理货区库存交易(Ex: 1A-01-01,    物料:A01 批次:L2020082601  数量:    10)
            var transModelSub = new inv_trans()
            {
                TRANS_ID = transId.First(),
                WH_ID = rdhmodel.WH_ID,
                TRANS_TYPE = TransType.TR,
                SOURCE_TRANS_TYPE = "TransferSub",
                TRANS_DATE = detailmodel.RECEIPT_DATE ?? DateTime.Parse("1900-01-01"),
                OWNER_ID = rdhmodel.OWNER_ID,
                SKU_OWNER_ID = rdhmodel.SKU_OWNER_ID,
                SKU_ID = rdhmodel.SKU_ID,
                FROM_LOT = rdhmodel.LOT,
                FROM_LOC = rdhmodel.LOC,
                FROM_LPN_ID = rdhmodel.LPN_ID,
                FROM_CASE_ID = rdhmodel.CASE_ID,
                FROM_KEY_LOT = rdhmodel.KEY_LOT,
                TO_LOT = rdhmodel.LOT,
                TO_LOC = rdhmodel.LOC,
                TO_LPN_ID = rdhmodel.LPN_ID,
                TO_CASE_ID = rdhmodel.CASE_ID,
                TO_KEY_LOT = rdhmodel.KEY_LOT,
                FROM_TABLE = "QC_DETAIL_HISTORY",
                DOC_ID = rdhmodel.GUID,
                DOC_LINE_ID = null,
                ORDER_ID = rdhmodel.QC_ID,
                ORDER_LINE_ID = rdhmodel.QC_LINE_ID,
                RECEIPT_ID = detailmodel.RECEIPT_ID,
                RECEIPT_LINE_ID = detailmodel.RECEIPT_LINE_ID,
                STATUS = "OK",
                TRANS_QTY =
                (minusNum) *
                 (qcqty == 0
                 ? rdhmodel.QC_QTY
                 : qcqty),
                PACK_ID = rdhmodel.PACK_ID,
                UOM_ID = rdhmodel.UOM_ID,
                EA_UOM_ID = rdhmodel.EA_UOM_ID,
                PACK_QTY = rdhmodel.PACK_QTY,
                VOLUME = detailmodel.VOLUME,
                GROSS_WGT = detailmodel.GROSS_WGT,
                NET_WGT = detailmodel.NET_WGT,
                UNIT_PRICE = detailmodel.UNIT_PRICE,
                LOT_ATTR01 = detailmodel.LOT_ATTR01,
                LOT_ATTR02 = detailmodel.LOT_ATTR02,
                LOT_ATTR03 = detailmodel.LOT_ATTR03,
                LOT_ATTR04 = detailmodel.LOT_ATTR04,
                LOT_ATTR05 = detailmodel.LOT_ATTR05,
                LOT_ATTR06 = detailmodel.LOT_ATTR06,
                LOT_ATTR07 = detailmodel.LOT_ATTR07,
                LOT_ATTR08 = detailmodel.LOT_ATTR08,
                LOT_ATTR09 = detailmodel.LOT_ATTR09,
                LOT_ATTR10 = detailmodel.LOT_ATTR10,
                LOT_ATTR11 = detailmodel.LOT_ATTR11,
                LOT_ATTR12 = detailmodel.LOT_ATTR12,
                LOT_ATTR13 = detailmodel.LOT_ATTR13,
                LOT_ATTR14 = detailmodel.LOT_ATTR14,
                LOT_ATTR15 = detailmodel.LOT_ATTR15,
                LOT_ATTR16 = detailmodel.LOT_ATTR16,
                LOT_ATTR17 = detailmodel.LOT_ATTR17,
                LOT_ATTR18 = detailmodel.LOT_ATTR18,
                LOT_ATTR19 = detailmodel.LOT_ATTR19,
                LOT_ATTR20 = detailmodel.LOT_ATTR20,
                LOT_ATTR21 = detailmodel.LOT_ATTR21,
                LOT_ATTR22 = detailmodel.LOT_ATTR22,
                LOT_ATTR23 = detailmodel.LOT_ATTR23,
                LOT_ATTR24 = detailmodel.LOT_ATTR24,
                LOT_ATTR25 = detailmodel.LOT_ATTR25,
                LOT_ATTR26 = detailmodel.LOT_ATTR26,
                LOT_ATTR27 = detailmodel.LOT_ATTR27,
                LOT_ATTR28 = detailmodel.LOT_ATTR28,
                LOT_ATTR29 = detailmodel.LOT_ATTR29,
                LOT_ATTR30 = detailmodel.LOT_ATTR30,
                FACTORY_CODE = detailmodel.FACTORY_CODE,
                STORAGE_LOCATION = detailmodel.STORAGE_LOCATION,
                SKU_PROPERTY = detailmodel.SKU_PROPERTY,
                RECEIPT_DATE = detailmodel.RECEIPT_DATE,
                EXTERNAL_LOT = detailmodel.EXTERNAL_LOT,
                PRODUCE_DATE = detailmodel.PRODUCE_DATE,
                EXPIRE_DATE = detailmodel.EXPIRE_DATE,
                LOT_PACK_ID = rdhmodel.PACK_ID,
                VENDOR_ID = detailmodel.VENDOR_ID,
                EXTERNAL_ORDER_ID = qc == null ? "" : qc.EXTERNAL_RECEIPT_ID,
            };

            // The Sub row has identical from and to keys at the QC source and a negative quantity.
            // With qcqty 0 and QC_QTY 10 it is -10, and with qcqty 4 it is -4.
            CommonMethod.AutoFillModelData(transModelSub, unity);
            invTranList.Add(transModelSub);

            //加1个'合格品'库存交易(Ex: PACKSIDE,    物料:6A01 批次:L2020082601  数量:    10）
            var transModelAdd = CommonMethod.MapData<inv_trans, inv_trans>(transModelSub, new inv_trans(), null, "",
                false, false, true);
            // The Add row starts as a copy of the Sub row, including its from side, and then gets
            // its own id, destination and sign.
            transModelAdd.SOURCE_TRANS_TYPE = "TransferAdd";
            transModelAdd.TRANS_ID = transId.Last();
            transModelAdd.TO_LPN_ID = rdhmodel.TO_LPN_ID;
            transModelAdd.TO_CASE_ID = rdhmodel.TO_CASE_ID;
            transModelAdd.TO_KEY_LOT = rdhmodel.TO_KEY_LOT;
            transModelAdd.TO_LOC = rdhmodel.TO_LOC;
            transModelAdd.TO_LOT = rdhmodel.TO_LOT;
            // The same amount as the Sub row but positive, so the pair nets to zero across the two
            // locations.
            transModelAdd.TRANS_QTY = qcqty == 0 ? rdhmodel.QC_QTY : qcqty;

            // The target lot's attributes are applied onto the Add row, so its lot attributes can
            // differ from the Sub row's.
            SCM.WMS7.DTO.AutoMapper.Extend(transModelAdd, toLot, string.Empty, false);

            // These three are set after Extend so that they always carry the history record's
            // values, whatever Extend copied from toLot.
            transModelAdd.OWNER_ID = rdhmodel.OWNER_ID;
            transModelAdd.SKU_ID = rdhmodel.SKU_ID;
            transModelAdd.RECEIPT_ID = rdhmodel.RECEIPT_ID;

            CommonMethod.AutoFillModelData(transModelAdd, unity);
            invTranList.Add(transModelAdd);

            // Through a wrap the pair is inserted without calling Notify. On the other path the
            // rows are added to the context and Notify is called.
            if (_unitofWorkWrap != null)
            {
                _unitofWorkWrap.Insert(invTranList);
            }
            else
            {
                // Requires _unitofWork when no wrap is given; the rows are only tracked until the
                // caller saves.
                _unitofWork.DataContext.inv_trans.AddRange(invTranList);
                Notify(unity, invTranList.ToArray());
            }
        }

        /// <summary>
        /// 上架交易
        /// </summary>
        /// <param name="unity"></param>
        /// <param name="_unitofWork"></param>
        /// <param name="ptdmodel"></param>
        /// <param name="putawayqty"></param>
        public void InsertPutawayInvTrans(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork,
            putaway_task_detail ptdmodel, decimal putawayqty = 0)
        {
            // Sign for the row that takes stock out of the putaway source location.
            var minusNum = -1;
            if (unity == null)
            {
                unity = UnityTool.GetUnityContainer();
            }
            var invTranList = new List<inv_trans>();
            var nextNumGenService = unity.Resolve<NextNumGenService>();
            var lotService = unity.Resolve<CrudRepository<inv_lot>>();
            var receiptService = unity.Resolve<CrudRepository<receipt>>();
            // The receipt is read only for EXTERNAL_ORDER_ID, which is empty when the receipt is
            // not found.
            var receipt = receiptService.GetByID(ptdmodel.RECEIPT_ID);

            //1条上架交易
            var transModelSub = new inv_trans()
            {
                TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS"),
                WH_ID = ptdmodel.WH_ID,
                TRANS_TYPE = TransType.MV,
                SOURCE_TRANS_TYPE = "PutawaySub",
                TRANS_DATE = DateTime.Now,
                OWNER_ID = ptdmodel.OWNER_ID,
                SKU_OWNER_ID = ptdmodel.SKU_OWNER_ID,
                SKU_ID = ptdmodel.SKU_ID,
                FROM_LOT = ptdmodel.LOT,
                FROM_LOC = ptdmodel.LOC,
                FROM_LPN_ID = ptdmodel.LPN_ID,
                FROM_CASE_ID = ptdmodel.CASE_ID,
                FROM_KEY_LOT = ptdmodel.KEY_LOT,
                TO_LOT = ptdmodel.LOT,
                TO_LOC = ptdmodel.LOC,
                TO_LPN_ID = ptdmodel.LPN_ID,
                TO_CASE_ID = ptdmodel.CASE_ID,
                TO_KEY_LOT = ptdmodel.KEY_LOT,
                FROM_TABLE = "PUTAWAY_TASK_DETAIL",
                DOC_ID = ptdmodel.GUID,
                DOC_LINE_ID = 0,
                STATUS = "OK",
                TRANS_QTY =
                (minusNum) *
                (putawayqty == 0
                ? ptdmodel.PUTAWAY_QTY
                : putawayqty),
                PACK_ID = ptdmodel.PACK_ID,
                UOM_ID = ptdmodel.UOM_ID,
                EA_UOM_ID = ptdmodel.EA_UOM_ID,
                PACK_QTY = ptdmodel.PACK_QTY,
                VOLUME = ptdmodel.VOLUME,
                GROSS_WGT = ptdmodel.GROSS_WGT,
                NET_WGT = ptdmodel.NET_WGT,
                UNIT_PRICE = ptdmodel.UNIT_PRICE,
                LOT_ATTR01 = ptdmodel.LOT_ATTR01,
                LOT_ATTR02 = ptdmodel.LOT_ATTR02,
                LOT_ATTR03 = ptdmodel.LOT_ATTR03,
                LOT_ATTR04 = ptdmodel.LOT_ATTR04,
                LOT_ATTR05 = ptdmodel.LOT_ATTR05,
                LOT_ATTR06 = ptdmodel.LOT_ATTR06,
                LOT_ATTR07 = ptdmodel.LOT_ATTR07,
                LOT_ATTR08 = ptdmodel.LOT_ATTR08,
                LOT_ATTR09 = ptdmodel.LOT_ATTR09,
                LOT_ATTR10 = ptdmodel.LOT_ATTR10,
                LOT_ATTR11 = ptdmodel.LOT_ATTR11,
                LOT_ATTR12 = ptdmodel.LOT_ATTR12,
                LOT_ATTR13 = ptdmodel.LOT_ATTR13,
                LOT_ATTR14 = ptdmodel.LOT_ATTR14,
                LOT_ATTR15 = ptdmodel.LOT_ATTR15,
                LOT_ATTR16 = ptdmodel.LOT_ATTR16,
                LOT_ATTR17 = ptdmodel.LOT_ATTR17,
                LOT_ATTR18 = ptdmodel.LOT_ATTR18,
                LOT_ATTR19 = ptdmodel.LOT_ATTR19,
                LOT_ATTR20 = ptdmodel.LOT_ATTR20,
                LOT_ATTR21 = ptdmodel.LOT_ATTR21,
                LOT_ATTR22 = ptdmodel.LOT_ATTR22,
                LOT_ATTR23 = ptdmodel.LOT_ATTR23,
                LOT_ATTR24 = ptdmodel.LOT_ATTR24,
                LOT_ATTR25 = ptdmodel.LOT_ATTR25,
                LOT_ATTR26 = ptdmodel.LOT_ATTR26,
                LOT_ATTR27 = ptdmodel.LOT_ATTR27,
                LOT_ATTR28 = ptdmodel.LOT_ATTR28,
                LOT_ATTR29 = ptdmodel.LOT_ATTR29,
                LOT_ATTR30 = ptdmodel.LOT_ATTR30,
                FACTORY_CODE = ptdmodel.FACTORY_CODE,
                STORAGE_LOCATION = ptdmodel.STORAGE_LOCATION,
                SKU_PROPERTY = ptdmodel.SKU_PROPERTY,
                RECEIPT_LINE_ID = ptdmodel.RECEIPT_LINE_ID,
                RECEIPT_ID = ptdmodel.RECEIPT_ID,
                EXTERNAL_LOT = ptdmodel.EXTERNAL_LOT,
                PRODUCE_DATE = ptdmodel.PRODUCE_DATE,
                EXPIRE_DATE = ptdmodel.EXPIRE_DATE,
                LOT_PACK_ID = ptdmodel.PACK_ID,
                VENDOR_ID = ptdmodel.VENDOR_ID,
                EXTERNAL_ORDER_ID = receipt == null ? "" : receipt.EXTERNAL_RECEIPT_ID,
            };

            // Lot measures and price replace the task's values when the lot exists. This is done
            // before the copy below, so the Add row carries them too.
            var invLot = lotService.GetByID(transModelSub.FROM_LOT);
            if (invLot != null)
            {
                transModelSub.VOLUME = invLot.VOLUME;
                transModelSub.GROSS_WGT = invLot.GROSS_WGT;
                transModelSub.NET_WGT = invLot.NET_WGT;
                transModelSub.UNIT_PRICE = invLot.UNIT_PRICE;
            }

            CommonMethod.AutoFillModelData(transModelSub, unity);
            invTranList.Add(transModelSub);

            //1条上架交易
            var transModelAdd = CommonMethod.MapData<inv_trans, inv_trans>(transModelSub, new inv_trans(), null, "",
                false, false, true);
            // The Add row is a copy of the Sub row, so from side, lot attributes and measures are
            // shared; only the id, destination and sign differ.
            transModelAdd.SOURCE_TRANS_TYPE = "PutawayAdd";
            // Each row gets its own generated id, one call per row.
            transModelAdd.TRANS_ID = nextNumGenService.GenNextNumStr("INV_TRANS");
            transModelAdd.TO_LOT = ptdmodel.TO_LOT;
            transModelAdd.TO_LOC = ptdmodel.TO_LOC;
            transModelAdd.TO_LPN_ID = ptdmodel.TO_LPN_ID;
            transModelAdd.TO_CASE_ID = ptdmodel.TO_CASE_ID;
            transModelAdd.TO_KEY_LOT = ptdmodel.TO_KEY_LOT;
            // With putawayqty 0 and PUTAWAY_QTY 6 the pair is -6 at the source and +6 at the
            // destination.
            transModelAdd.TRANS_QTY = putawayqty == 0
                ? ptdmodel.PUTAWAY_QTY
                : putawayqty;

            CommonMethod.AutoFillModelData(transModelAdd, unity);
            invTranList.Add(transModelAdd);

            // Requires _unitofWork; both rows are only tracked until the caller saves the context.
            _unitofWork.DataContext.inv_trans.AddRange(invTranList);

            // Notify is called before the rows are saved.
            Notify(unity, invTranList.ToArray());
        }

        #endregion


        /// <summary>
        /// 上架交易: 扣减/增加两条交易, 交易号取自 transIds(扣减第一个, 增加第二个),
        /// 体积重量单价取自 invLot; unitOfWorkWrap 为空时直接加入上下文
        /// </summary>
        public void InsertPutawayInvTrans(IWmsWorkContext unity, UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap,
            putaway_task_detail ptdmodel, decimal putawayqty, List<string> transIds, inv_lot invLot)
        {
            // A zero putawayqty falls back to the task's own quantity; this value is used for both
            // rows.
            var qty = putawayqty == 0 ? ptdmodel.PUTAWAY_QTY : putawayqty;
            // The receipt lookup is done through the context even when a wrap is used for storing.
            var receipt = unity.Resolve<CrudRepository<receipt>>().GetByID(ptdmodel.RECEIPT_ID);

            // Starts from the row built for the reverse direction, then overwrites its type, keys
            // and quantity so that it describes the forward putaway.
            var transModelSub = GeneratePutawaySubInvTrans(ptdmodel, unity);
            // transIds must hold at least two ids: index 0 for Sub and index 1 for Add.
            transModelSub.TRANS_ID = transIds[0];
            transModelSub.SOURCE_TRANS_TYPE = "PutawaySub";
            // The Sub row sits entirely at the task's source: from and to are the same lot,
            // location, LPN, case and key lot.
            transModelSub.FROM_LOT = transModelSub.TO_LOT = ptdmodel.LOT;
            transModelSub.FROM_LOC = transModelSub.TO_LOC = ptdmodel.LOC;
            transModelSub.FROM_LPN_ID = transModelSub.TO_LPN_ID = ptdmodel.LPN_ID;
            transModelSub.FROM_CASE_ID = transModelSub.TO_CASE_ID = ptdmodel.CASE_ID;
            transModelSub.FROM_KEY_LOT = transModelSub.TO_KEY_LOT = ptdmodel.KEY_LOT;
            // With qty 6 the Sub row is -6 and the Add row below is +6.
            transModelSub.TRANS_QTY = -qty;
            transModelSub.EXTERNAL_ORDER_ID = receipt == null ? "" : receipt.EXTERNAL_RECEIPT_ID;
            // Measures come from the given lot when there is one; otherwise they keep the task's
            // values set by the generator.
            if (invLot != null)
            {
                transModelSub.VOLUME = invLot.VOLUME;
                transModelSub.GROSS_WGT = invLot.GROSS_WGT;
                transModelSub.NET_WGT = invLot.NET_WGT;
                transModelSub.UNIT_PRICE = invLot.UNIT_PRICE;
            }

            // The copy is made after the measures were set, so the Add row has the same volume,
            // weights and price.
            var transModelAdd = CommonMethod.MapData<inv_trans, inv_trans>(transModelSub, new inv_trans(), null, "",
                false, false, true);
            transModelAdd.TRANS_ID = transIds[1];
            transModelAdd.SOURCE_TRANS_TYPE = "PutawayAdd";
            transModelAdd.TO_LOT = ptdmodel.TO_LOT;
            transModelAdd.TO_LOC = ptdmodel.TO_LOC;
            transModelAdd.TO_LPN_ID = ptdmodel.TO_LPN_ID;
            transModelAdd.TO_CASE_ID = ptdmodel.TO_CASE_ID;
            transModelAdd.TO_KEY_LOT = ptdmodel.TO_KEY_LOT;
            transModelAdd.TRANS_QTY = qty;
            // The Sub row was already passed through AutoFillModelData in the generator; only the
            // Add row needs it here.
            CommonMethod.AutoFillModelData(transModelAdd, unity);

            // Hands the finished pair to the overload that stores them. A unit of work is resolved
            // only when there is no wrap; with a wrap, null is passed in its place.
            InsertPutawayInvTrans(unity, unitOfWorkWrap == null ? unity.Resolve<UnitOfWork<scmwmsContext>>() : null,
                transModelSub, transModelAdd, unitOfWorkWrap);
        }

        #region ---------putaway----------

        /// <summary>
        /// Builds the row that takes stock off the putaway's destination: from and to are both the
        /// TO_ keys, and the quantity is the negative of PUTAWAY_QTY (6 gives -6). TRANS_ID is left
        /// unset, and the caller assigns it.
        /// </summary>
        public inv_trans GeneratePutawaySubInvTrans(putaway_task_detail ptdmodel, IWmsWorkContext unity)
        {
            var minusNum = -1;
            var invTran = new inv_trans()
            {
                WH_ID = ptdmodel.WH_ID,
                TRANS_TYPE = TransType.MV,
                SOURCE_TRANS_TYPE = "RPutawaySub",
                TRANS_DATE = DateTime.Now,
                OWNER_ID = ptdmodel.OWNER_ID,
                SKU_OWNER_ID = ptdmodel.SKU_OWNER_ID,
                SKU_ID = ptdmodel.SKU_ID,
                FROM_LOT = ptdmodel.TO_LOT,
                FROM_LOC = ptdmodel.TO_LOC,
                FROM_LPN_ID = ptdmodel.TO_LPN_ID,
                FROM_CASE_ID = ptdmodel.TO_CASE_ID,
                FROM_KEY_LOT = ptdmodel.TO_KEY_LOT,
                TO_LOT = ptdmodel.TO_LOT,
                TO_LOC = ptdmodel.TO_LOC,
                TO_LPN_ID = ptdmodel.TO_LPN_ID,
                TO_CASE_ID = ptdmodel.TO_CASE_ID,
                TO_KEY_LOT = ptdmodel.TO_KEY_LOT,
                FROM_TABLE = "PUTAWAY_TASK_DETAIL",
                DOC_ID = ptdmodel.GUID,
                DOC_LINE_ID = 0,
                STATUS = "OK",
                TRANS_QTY = (minusNum) * ptdmodel.PUTAWAY_QTY,
                PACK_ID = ptdmodel.PACK_ID,
                UOM_ID = ptdmodel.UOM_ID,
                EA_UOM_ID = ptdmodel.EA_UOM_ID,
                PACK_QTY = ptdmodel.PACK_QTY,
                VOLUME = ptdmodel.VOLUME,
                GROSS_WGT = ptdmodel.GROSS_WGT,
                NET_WGT = ptdmodel.NET_WGT,
                UNIT_PRICE = ptdmodel.UNIT_PRICE,
                LOT_ATTR01 = ptdmodel.LOT_ATTR01,
                LOT_ATTR02 = ptdmodel.LOT_ATTR02,
                LOT_ATTR03 = ptdmodel.LOT_ATTR03,
                LOT_ATTR04 = ptdmodel.LOT_ATTR04,
                LOT_ATTR05 = ptdmodel.LOT_ATTR05,
                LOT_ATTR06 = ptdmodel.LOT_ATTR06,
                LOT_ATTR07 = ptdmodel.LOT_ATTR07,
                LOT_ATTR08 = ptdmodel.LOT_ATTR08,
                LOT_ATTR09 = ptdmodel.LOT_ATTR09,
                LOT_ATTR10 = ptdmodel.LOT_ATTR10,
                LOT_ATTR11 = ptdmodel.LOT_ATTR11,
                LOT_ATTR12 = ptdmodel.LOT_ATTR12,
                LOT_ATTR13 = ptdmodel.LOT_ATTR13,
                LOT_ATTR14 = ptdmodel.LOT_ATTR14,
                LOT_ATTR15 = ptdmodel.LOT_ATTR15,
                LOT_ATTR16 = ptdmodel.LOT_ATTR16,
                LOT_ATTR17 = ptdmodel.LOT_ATTR17,
                LOT_ATTR18 = ptdmodel.LOT_ATTR18,
                LOT_ATTR19 = ptdmodel.LOT_ATTR19,
                LOT_ATTR20 = ptdmodel.LOT_ATTR20,
                LOT_ATTR21 = ptdmodel.LOT_ATTR21,
                LOT_ATTR22 = ptdmodel.LOT_ATTR22,
                LOT_ATTR23 = ptdmodel.LOT_ATTR23,
                LOT_ATTR24 = ptdmodel.LOT_ATTR24,
                LOT_ATTR25 = ptdmodel.LOT_ATTR25,
                LOT_ATTR26 = ptdmodel.LOT_ATTR26,
                LOT_ATTR27 = ptdmodel.LOT_ATTR27,
                LOT_ATTR28 = ptdmodel.LOT_ATTR28,
                LOT_ATTR29 = ptdmodel.LOT_ATTR29,
                LOT_ATTR30 = ptdmodel.LOT_ATTR30,
                FACTORY_CODE = ptdmodel.FACTORY_CODE,
                STORAGE_LOCATION = ptdmodel.STORAGE_LOCATION,
                SKU_PROPERTY = ptdmodel.SKU_PROPERTY,
                RECEIPT_LINE_ID = ptdmodel.RECEIPT_LINE_ID,
                RECEIPT_ID = ptdmodel.RECEIPT_ID,
                EXTERNAL_LOT = ptdmodel.EXTERNAL_LOT,
                PRODUCE_DATE = ptdmodel.PRODUCE_DATE,
                EXPIRE_DATE = ptdmodel.EXPIRE_DATE,
                LOT_PACK_ID = ptdmodel.PACK_ID,
                VENDOR_ID = ptdmodel.VENDOR_ID
            };
            
            // Called after all fields are set, so the caller gets a filled row but nothing is
            // stored.
            CommonMethod.AutoFillModelData(invTran, unity);
            return invTran;
        }

        /// <summary>
        /// Builds the counterpart to the row from GeneratePutawaySubInvTrans, putting the quantity
        /// back at the task's source keys. With PUTAWAY_QTY 6 the pair is -6 at the destination and
        /// +6 at the source.
        /// </summary>
        public inv_trans GeneratePutawayAddInvTrans(putaway_task_detail ptdmodel, inv_trans subTran, IWmsWorkContext unity)
        {
            // Copying subTran keeps its from side, measures, attributes and TRANS_ID unchanged.
            var invTran = CommonMethod.MapData<inv_trans, inv_trans>(subTran, new inv_trans(), null, "", false, false, true);
            invTran.SOURCE_TRANS_TYPE = "RPutawayAdd";
            // Only the to side is changed, back to the task's original lot, location, LPN, case
            // and key lot.
            invTran.TO_LOT = ptdmodel.LOT;
            invTran.TO_LOC = ptdmodel.LOC;
            invTran.TO_LPN_ID = ptdmodel.LPN_ID;
            invTran.TO_CASE_ID = ptdmodel.CASE_ID;
            invTran.TO_KEY_LOT = ptdmodel.KEY_LOT;
            // This is always the task's full quantity, with no override argument, which matches
            // the generated Sub row.
            invTran.TRANS_QTY = ptdmodel.PUTAWAY_QTY;
            CommonMethod.AutoFillModelData(invTran, unity);
            return invTran;
        }
        #endregion
    }
}
