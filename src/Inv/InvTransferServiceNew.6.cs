/*
 * Allocates one transfer-order line against manually chosen inventory picks, and copies target lot
 * attributes onto allocated lines. ManualAllocate runs the order-level checks and validates each
 * pick against available inventory and the line's remaining quantity. It then builds one
 * pick-detail row per pick and records each row as a TransferAllocate inventory movement. Finally
 * it updates the line, inserts the picks, updates the order and issues a single Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Qt.WmsAssemblyResolve;
using Quantum.DTO.Enum;
using Quantum.Exceptions;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.NetCore.SystemFramework;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EX;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Account;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.GlobalExceptionHandling;
using SCM.WMS7.Service.Common.View;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;

namespace SCM.WMS7.Service.Inv
{
    public partial class InvTransferServiceNew : BaseService, IInvTransferServiceNew
    {
        /// <summary>
        /// lineid selects the detail line, and each pick supplies ALLOCATED_QTY, its source lot,
        /// location, LPN and case, and an optional target LPN and case. All checks run before any
        /// row is built, so a failing check leaves nothing inserted or committed.
        /// </summary>
        public List<inv_transfer_pick_detail> ManualAllocate(List<ShippingPickDetailQueryDTO> pickList, decimal lineid)
        {
            var toStatus = InvTransferStatus.Allocated;
            CheckExist();
            CheckFlow(toStatus);
            CheckStatusCanAllocate();
            CheckHasDetailData();
            CheckWavePickTaskDoing();

            foreach (var pickData in pickList)
            {
                // Each pick is checked on its own against the quantity available at its lot,
                // location, LPN and case, and a null ALLOCATED_QTY counts as 0.
                _commonMethod.CheckQtyOverInvAvailableQty(unity, pickData.ALLOCATED_QTY.GetValueOrDefault(), pickData.LOT, pickData.LOC, pickData.LPN_ID, pickData.CASE_ID, "ALLOCATED_QTY".R());
            }
            var d = Details.FirstOrDefault(n => n.LINE_ID == Convert.ToDecimal(lineid));
            var detailQty = CommonMethod.GetDecReduce(d.TRANSFER_QTY, d.TRANSFER_ALLOCATED_QTY, d.TRANSFER_CONFIRM_QTY);
            // Nulls count as 0, so picks of 3, null and 2 give 5, which is then checked against
            // the line's remaining quantity from the previous line.
            var allocateQty = pickList.Sum(p => p.ALLOCATED_QTY.GetValueOrDefault());
            CheckAvailableAllocateQty(detailQty, allocateQty);

            CheckToLocValid(toStatus);

            AllocateLoadDataInfo(new List<inv_transfer_detail>() { d });

            CheckLotDiffer(d);

            var pickDetails = new List<inv_transfer_pick_detail>();
            decimal processAllocatedQty = 0;

            foreach (var pickData in pickList)
            {

                // A blank target case or LPN falls back to the source value, so the goods keep
                // their case and LPN unless the pick names new ones.
                if (string.IsNullOrEmpty(pickData.TO_CASE_ID))
                {
                    pickData.TO_CASE_ID = pickData.CASE_ID;
                }
                if (string.IsNullOrEmpty(pickData.TO_LPN_ID))
                {
                    pickData.TO_LPN_ID = pickData.LPN_ID;
                }

                var inv_transfer_pick_detail = CommonMethod.MapData(d, new SCM.WMS7.Model.Models.inv_transfer_pick_detail(), savetype: "FROM_");
                inv_transfer_pick_detail.GUID = Guid.NewGuid().ToString("N");
                inv_transfer_pick_detail.TRANSFER_ID = order.TRANSFER_ID;
                inv_transfer_pick_detail.TRANSFER_STATUS_SC = InvTransferStatus.New;
                inv_transfer_pick_detail.TRANSFER_QTY = pickData.ALLOCATED_QTY;
                inv_transfer_pick_detail.LOT = pickData.LOT;
                inv_transfer_pick_detail.KEY_LOT = pickData.KEY_LOT;
                inv_transfer_pick_detail.LOC = pickData.LOC;
                inv_transfer_pick_detail.LPN_ID = pickData.LPN_ID;
                inv_transfer_pick_detail.CASE_ID = pickData.CASE_ID;
                inv_transfer_pick_detail.TO_LOT = "";
                inv_transfer_pick_detail.TO_KEY_LOT = "";
                // Uses the line's target location, or the pick's own location when
                // CommonMethod.CheckIsNull reports that the line has none.
                inv_transfer_pick_detail.TO_LOC = CommonMethod.CheckIsNull(d.TO_LOC) ? pickData.LOC : d.TO_LOC;
                inv_transfer_pick_detail.TO_LPN_ID = pickData.TO_LPN_ID;
                inv_transfer_pick_detail.TO_CASE_ID = pickData.TO_CASE_ID;
                CommonMethod.ConvertNULL(inv_transfer_pick_detail); FillService.AutoFillModelData(inv_transfer_pick_detail);
                pickDetails.Add(inv_transfer_pick_detail);
            }

            BuildCacheLotAttribute(pickDetails);
            if (lotData == null || lotData.GetAllLots() == null || !lotData.GetAllLots().Any())
            {
                lotData.Init(pickDetails.Select(s => s.LOT).ToList());
            }
            // Each pick's lot is registered in the cache before GetInvLot is read for it, and the
            // inventory procedure runs once per pick row with ischeckinv N and that row's
            // TRANSFER_QTY.
            foreach (var pickItem in pickDetails)
            {
                lotData.Register(pickItem.LOT);
                inv_lot lotItem = lotData.GetInvLot();
                InvTransRecord.ExecuteSpInventory(_unitofWork: null, obj: pickItem, objtype: "inv_transfer_pick_detail", ischeckinv: "N", operationtype: InvOperationType.TransferAllocate,
                    pqty: CommonMethod.GetDecValue(pickItem.TRANSFER_QTY), spinventory: null, isIgnoreId: false, updateSql: unitofWork.ExecuteSql, invLot: lotItem);
            }

            //1.更新订单状态(已分配+部分分配)
            var singleProcessQty = pickDetails.Sum(n => n.TRANSFER_QTY) ?? 0;
            // Pick quantities of 3 and 2 give 5, which is applied to the line here and added to
            // the order total below.
            UpdateDetailAllocate(d, singleProcessQty);

            processAllocatedQty += singleProcessQty;
            repo.Update(d);
            CheckToLocValid(toStatus);

            unitofWork.Insert(pickDetails);

            UpdateOrderAllocate(processAllocatedQty);

            unitofWork.Commit();
            // This line runs only after Commit returns, so a commit that throws leaves
            // _totalProcessQty unchanged.
            _totalProcessQty += processAllocatedQty;
            return pickDetails;
        }


        /// <summary>
        /// Works only on orders that are allocated or partly allocated, and applies toLotAttr to
        /// the line and to each of its pick rows. The entities change in memory only, because
        /// nothing is saved or committed here.
        /// </summary>
        public void UpdateTranferDetailToLotAttribute(KeyValuePair<inv_transfer_detail, List<inv_transfer_pick_detail>> processData, InvtransferDetailToData toLotAttr)
        {
            CheckExist();
            CheckOrderStatus(new[] { InvTransferStatus.Allocated, InvTransferStatus.PartAllocated });
            processData.Key.Extend(toLotAttr);
            foreach (var pickData in processData.Value)
            {
                pickData.Extend(toLotAttr);
            }
        }
    }
}
