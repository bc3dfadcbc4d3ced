/*
 * Reverses picking on VAS pick lines, moving quantity from picked back to allocated. The map of
 * picks to quantities comes from SetProcessData. If none was set, it is built from every related
 * pick with a positive PICKED_QTY, at its full picked amount. For each entry, DoProcess checks the
 * pick, writes a cancel inventory transaction, runs the inventory procedure, and updates the pick
 * line and its order line. IsStepProcessing then reports whether any line still holds picked
 * quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Applications;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.CriteriaBuilder;
using SCM.WMS7.DTO.Custom.Parameter.VM;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.Logging;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public class CancelPickProcessor : VasOrderCancelFlowAbstratorProcessor, IVasOrderCancelPickDataProvide
    {
        VasOrderService vasOrderService;
        public CancelPickProcessor(IWmsWorkContext unity, VasOrderService vasOrderService) : base(unity)
        {
            this.vasOrderService = vasOrderService;
        }
        /// <summary>
        /// The key is the pick line; the value is the quantity to un-pick from it.
        /// </summary>
        Dictionary<vas_pick_detail, decimal> processData;
        Dictionary<vas_pick_detail, decimal> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    // By default everything is cancelled: a pick with PICKED_QTY 5 maps to 5, and
                    // picks with 0 or null are left out.
                    processData = relatedData.GetPickDetails().Where(w =>   w.PICKED_QTY.GetValueOrDefault() > 0).ToDictionary(t => t, v => v.PICKED_QTY.GetValueOrDefault());
                }
                return processData;
            }
        }
        protected override List<vas_order_detail> ProcessOrderDetails
        {
            get
            {
                // Rebuilt on every read from the distinct line ids in ProcessData, so it follows
                // whichever map is in use.
                List<int> lineIds = ProcessData.Select(s => s.Key.LINE_ID).Distinct().ToList();
                return relatedData.GetDetails(lineIds);
            }
        }

        public override int Step => VasOrderStep.Picked;

        protected override void DoProcess()
        {
            foreach (var data in ProcessData)
            {
                // Both checks run before any write for this entry; a pick already referenced by a
                // finish detail cannot be un-picked.
                CheckHasAllocatedQty(data.Key);
                CheckExistDisassemblyDetail(data.Key);

                vas_order_detail detail = ProcessOrderDetails.FirstOrDefault(f => f.LINE_ID == data.Key.LINE_ID);

                // The order for each entry is the transaction record, then the inventory
                // procedure, then the pick line, then the order line.
                SaveInvTrans(data.Key, data.Value);
                UpdateInventory(data.Key, data.Value);
                UpdatePickDetail(data.Key, data.Value);
                UpdateDetail(detail, data.Value);
            }
        }

        void UpdateDetail(vas_order_detail detail, decimal value)
        {
            detail.VAS_ALLOCATED_QTY += value;
            // Example: a line with 2 allocated and 5 picked, cancelling 5, ends with 7 allocated
            // and 0 picked, and its status is then recomputed by the service.
            detail.VAS_PICKED_QTY -= value;
            detail.VAS_STATUS_SC = vasOrderService.GetDetailStatus(detail);
        }

        void CheckExistDisassemblyDetail(vas_pick_detail key)
        {
            // Matching is done by VAS_PICK_GUID against the related finish details.
            var existsDisassemblyDetail = relatedData.GetFinishDetails().Where(w => w.VAS_PICK_GUID == key.VAS_PICK_GUID).Any();
            if (existsDisassemblyDetail)
            {
                throw new BusinessException("VAS_000142".R());
            }
        }

        void SaveInvTrans(vas_pick_detail pick, decimal qty)
        {
            unitOfWork.Insert(invTransRecord.GenerateCancelVasPickInvTrans(unity, pick, CommonMethod.GetDecValue(qty)));
        }

        private void UpdateInventory(vas_pick_detail pick, decimal qty)
        {
            // Uses InvOperationType.Pick with flag Y, where allocation uses N, and a quantity
            // computed by CommonMethod.GetDecReduce from 0 and qty.
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, pick, nameof(vas_pick_detail), "Y", InvOperationType.Pick, CommonMethod.GetDecReduce(0, qty), null, false, unitOfWork.ExecuteSql);
        }

        private void UpdatePickDetail(vas_pick_detail pickDetail, decimal qty)
        {
            pickDetail.PICKED_QTY = pickDetail.PICKED_QTY - qty;
            pickDetail.ALLOCATED_QTY = pickDetail.ALLOCATED_QTY + qty;
            // With 5 picked, cancelling 2 leaves 3 picked, adds 2 to allocated and sets
            // PartPicked; cancelling all 5 leaves 0 picked and sets New.
            pickDetail.VAS_STATUS_SC = (pickDetail.PICKED_QTY == 0) ? VasStatus.New : VasStatus.PartPicked;
            unitOfWork.Update(pickDetail);
        }

        void CheckHasAllocatedQty(vas_pick_detail key)
        {
            // Tests the pick's own PICKED_QTY, not the quantity requested in the map.
            if (key.PICKED_QTY <= 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有拣货数量不能进行取消拣货".R(), nameof(vas_order.VAS_ORDER_ID).R(), Order.VAS_ORDER_ID));
            }
        }

        protected override bool IsStepProcessing()
        {
            // True while any processed line still has picked quantity, for example after a partial
            // cancel.
            if (ProcessOrderDetails.Any(n => n.VAS_PICKED_QTY > 0))
            {
                return true;
            }
            // Lines outside this run are checked only when the order has more lines than were
            // processed.
            if (AllOrderDetails.Count > ProcessOrderDetails.Count)
            {
                //有未参与本次计算的行，检查是否已经完成
                if (AllOrderDetails.Any(n => n.VAS_PICKED_QTY > 0))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Lets a caller cancel chosen picks or partial quantities instead of the default full map.
        /// </summary>
        public void SetProcessData(Dictionary<vas_pick_detail, decimal> processData)
        {
            this.processData = processData;
        }

        protected override void UpdateOrderInfo()
        {
        }
    }
}
