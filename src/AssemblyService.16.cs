/*
 * Completes assembly orders by taking picked components out of inventory and receiving the
 * finished goods into inventory. ExeAssemblyOrder calls Init first, which loads the shared state
 * the other steps read: _assemblyOrder, Details, BomDetails and the _isPickAllShipped and
 * _isNoReceiving flags. It then checks the order and the chosen lines and runs either Shipped or
 * AssebmblyPickDetailShipped, followed by Received and a status update. All of these changes go
 * through _unitofWork and are saved by the single Commit at the end. MoveConsumables separately
 * moves consumable picks and shifts their BOM quantities from allocated to picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Builder;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Models;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.DTO.Response;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.DataStroage;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.VAS;

namespace SCM.WMS7.Service
{
    public partial class AssemblyService : BaseVasService, IAssemblyService, IHasGenerateLot
    {
        /// <summary>
        /// Each consumable pick is matched to its stored row by ASSEMBLY_PICK_ID, and a pick with
        /// no match is skipped. The row built by MethodPickData is marked Moved and updated only
        /// when its PICKED_QTY is above zero. The inventory transaction and move confirmation run
        /// either way.
        /// </summary>
        private void MoveConsumables(List<assembly_pick_detail> noTrackpicks, List<assembly_pick_detail> picks, List<assembly_bom_detail> bomDetails)
        {
            OutboundCommonMethod outCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            InvTransRecord invTrans = _unity.Resolve<InvTransRecord>();
            foreach (var pick in noTrackpicks)
            {
                var realPick = picks.FirstOrDefault(f => f.ASSEMBLY_PICK_ID == pick.ASSEMBLY_PICK_ID);
                if (realPick == null)
                {
                    continue;
                }
                var pickData = MethodPickData(realPick, pick);
                if(pickData.PICKED_QTY > 0)
                {
                    pickData.ASSEMBLY_STATUS = AssemblyOrderStatus.Moved.ToString();
                    _repo.Update(pickData);
                }
                var bomD = bomDetails.FirstOrDefault(s => s.LINE_ID == pick.LINE_ID);
                // Moves the pick's allocated quantity from allocated to picked on its BOM line;
                // for example, allocated 10 and picked 0 with a pick of 4 becomes allocated 6 and
                // picked 4.
                bomD.ALLOCATED_QTY = CommonMethod.GetDecReduce(bomD.ALLOCATED_QTY, pick.ALLOCATED_QTY);
                bomD.PICKED_QTY = CommonMethod.GetDecPlus(bomD.PICKED_QTY, pick.ALLOCATED_QTY);
                invTrans.SaveAssemblyInvTrans(_unity, _unitofWork, pickData, CommonMethod.GetDecValue(pick.ALLOCATED_QTY));

                // The pick is mapped to the shipping_pick_detail shape so the shared inventory
                // routine can process it as a shipping pick.
                var shippickDetail = pickData.MapTo<shipping_pick_detail>();
                invTrans.ExecuteSpInventory(_unitofWork, shippickDetail, "shipping_pick_detail", "Y", InvOperationType.MoveConfirm, pick.ALLOCATED_QTY.GetValueOrDefault());
            }
        }


        /// <summary>
        /// A null lineIds means every detail line of the order. Otherwise only the listed LINE_IDs
        /// are used, and if none of them match, CheckHasDetails throws VAS_000059.
        /// </summary>
        public void ExeAssemblyOrder(string assemblyId, List<decimal> lineIds)
        {
            Init(assemblyId);
            CheckExist();
            CheckOrderStatus(AssemblyOrderStatus.Picked, AssemblyOrderStatus.PartAssemlby,
                AssemblyOrderStatus.PartPutaway, AssemblyOrderStatus.PartPicked);
            var details = Details;
            if (lineIds != null)
            {
                details = details.Where(n => lineIds.Contains(n.LINE_ID)).ToList();
            }
            CheckHasDetails(details);
            // In this mode every non-over-allocated pick row of the order with PICKED_QTY above
            // zero is consumed, whatever lineIds selected; otherwise only the picks of the
            // selected details are handled.
            if (_isPickAllShipped)
            {
                var allPickDetails = _repo.GetByQuery<assembly_pick_detail>(s =>
                    s.ASSEMBLY_ID == _assemblyOrder.ASSEMBLY_ID && s.IS_CONSUMABLES_OVER_ALLOCATE == "N" &&
                    s.PICKED_QTY > 0);
                if (allPickDetails != null && allPickDetails.Any())
                {
                    Shipped(allPickDetails);
                }
            }
            else
            {
                AssebmblyPickDetailShipped(details);
            }
            Received(details);
            UpdateOrderStatus(AssemblyOrderStep.Assemlby, true);
            // Runs only when the status update has brought the order to Assemlby. A failure here
            // is written to the debug log and does not stop the commit.
            if (_assemblyOrder.ASSEMBLY_STATUS == AssemblyOrderStatus.Assemlby)
            {
                try
                {
                    ProcessManufacturePlan();
                }
                catch (Exception e)
                {
                    Quantum.FrameWorkCore.Log.LogEx.LogDebug(e.Message);
                }
            }
            // The message is sent after the commit, so if the commit throws, no message goes out.
            _unitofWork.Commit();
            SendFinishDetailMessageToOms();
        }

        #region 完成加工
        private void CheckHasDetails(List<assembly_detail> details)
        {
            if (details.Count == 0)
            {
                throw new BusinessException(C.R("VAS_000059"));
            }
        }

        private void Received(List<assembly_detail> details)
        {
            // When this flag is set, finished goods are not received and no receipt inventory is
            // written.
            if (_isNoReceiving)
            {
                return;
            }
            InvTransRecord invTrans = _unity.Resolve<InvTransRecord>();
            foreach (var detail in details)
            {
                var lotModel = CommonMethod.GetCheckLotAndKeyLot<assembly_detail>(detail, TransType.AO);
                // If no lot model is found, the detail is received with empty LOT and KEY_LOT.
                string lot = string.Empty, keyLot = string.Empty;
                if (lotModel != null)
                {
                    lot = lotModel.LOT;
                    keyLot = lotModel.KEY_LOT;
                }
                detail.LOT = lot;
                detail.KEY_LOT = keyLot;
                invTrans.InsertAssemblyAddInvTrans(_unity, _unitofWork, detail, SourceTransType.AssemblyAdd, 0);
                var receiptDetailHisModel = detail.MapTo<receipt_detail_history>();
                invTrans.ExecuteSpInventory(_unitofWork, receiptDetailHisModel, "receipt_detail_history", "Y", InvOperationType.ReceiptReceiving, CommonMethod.GetDecValue(detail.ASSEMBLY_QTY));
            }
        }

        private void Shipped(List<assembly_pick_detail> pickDetails)
        {
            OutboundCommonMethod outCommonMethod = _unity.Resolve<OutboundCommonMethod>();
            InvTransRecord invTrans = _unity.Resolve<InvTransRecord>();
            // All lot attributes are fetched in one query. A pick whose lot is not found throws
            // VAS_000060 with the lot appended, so nothing is committed.
            var lotIds = pickDetails.Select(n => n.LOT).ToArray();
            var invLots = _repo.GetByQuery<lot_attribute>(n => lotIds.Contains(n.LOT));
            foreach (var item in pickDetails)
            {
                var invLot = invLots.FirstOrDefault(n => n.LOT == item.LOT);
                if (invLot == null)
                {
                    throw new BusinessException(string.Concat(C.R("VAS_000060"), item.LOT));
                }
                invTrans.SaveAssemblyTrans(_unity, _unitofWork, item, invLot, SourceTransType.AssemblySub, CommonMethod.GetDecValue(item.PICKED_QTY));
                var shipPickModel = item.MapTo<shipping_pick_detail>();
                invTrans.ExecuteSpInventory(_unitofWork, shipPickModel, "shipping_pick_detail", "N", InvOperationType.Shipping, CommonMethod.GetDecValue(item.PICKED_QTY));
                item.ASSEMBLY_STATUS = AssemblyOrderStatus.Assemlby.ToString();
                // The picked quantity becomes the assembled quantity, replacing any earlier value,
                // and picked is reset to zero. On the BOM line the amount is added to assembled
                // and taken from picked; for example, picked 8 and assembled 2 with an item of 5
                // becomes picked 3 and assembled 7.
                item.ASSEMBLED_QTY = item.PICKED_QTY;
                item.PICKED_QTY = 0;
                var bomD = BomDetails.FirstOrDefault(b => b.LINE_ID == item.LINE_ID);
                bomD.ASSEMBLED_QTY = bomD.ASSEMBLED_QTY + item.ASSEMBLED_QTY;
                bomD.PICKED_QTY = bomD.PICKED_QTY - item.ASSEMBLED_QTY;
            }
        }
        #endregion
    }
}
