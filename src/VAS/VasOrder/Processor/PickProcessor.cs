/*
 * Confirms picking for the VAS pick details passed to SetProcessData. DoProcess first requires
 * that the allocation step has run and that there is data to pick. It then handles each pick in
 * turn: it moves the allocated quantity to picked, inserts an inventory transaction, runs the
 * inventory update, and shifts the quantities on the matching order line. IsStepInCompleted
 * reports whether any order line still has picked plus processed quantity below its VAS quantity.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    /// <summary>
    /// 拣货处理器
    /// </summary>
    public class PickProcessor : VasOrderExecuteFlowAbstratorProcessor, IVasOrderPickDataProvide
    {
        /// <summary>
        /// Null until SetProcessData runs; the getter below replaces null with an empty list, so
        /// CheckHasProcessData reports a business error instead of failing.
        /// </summary>
        private List<vas_pick_detail> processData;
        private VasOrderService vasOrderService;

        public PickProcessor(IWmsWorkContext unity, VasOrderService vasOrderService) : base(unity)
        {
            this.vasOrderService = vasOrderService;
        }

        private List<vas_pick_detail> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    processData = new List<vas_pick_detail>();
                }
                return processData;
            }
        }

        protected override List<vas_order_detail> ProcessOrderDetails
        {
            get
            {
                // Queried again on every read, so each use takes the lines of the current pick
                // list.
                var lineIds = ProcessData.Select(s => s.LINE_ID).Distinct().ToList();
                return relatedData.GetDetails(lineIds);
            }
        }

        public override int Step => VasOrderStep.Picked;

        protected override void DoProcess()
        {
            CheckStatus();
            CheckHasProcessData();
            Pick(ProcessData);
        }

        private void CheckStatus()
        {
            var allocate = relatedData.GetStatus(AssemblyOrderStep.Allocated);
            // An empty EXECUTE_B_DATE on the allocation step's status record means allocation has
            // not run.
            if (!allocate.EXECUTE_B_DATE.HasValue)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]未执行分配,不能进行拣货"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
            }
        }

        private void Pick(List<vas_pick_detail> picks)
        {
            foreach (var pick in picks)
            {
                // UpdatePick must run first, because SaveInvTrans and UpdateInventory both read
                // the PICKED_QTY that it sets.
                UpdatePick(pick);
                SaveInvTrans(pick);
                UpdateInventory(pick);
                var detail = ProcessOrderDetails.FirstOrDefault(f => f.LINE_ID == pick.LINE_ID);
                UpdateDetail(detail, pick);
            }
        }

        private void UpdateDetail(vas_order_detail detail, vas_pick_detail pick)
        {
            // Example: allocated 8 and picked 2, with a pick of 5, become allocated 3 and picked
            // 7.
            detail.VAS_ALLOCATED_QTY = detail.VAS_ALLOCATED_QTY - pick.PICKED_QTY;
            detail.VAS_PICKED_QTY = detail.VAS_PICKED_QTY + pick.PICKED_QTY;
            detail.VAS_STATUS_SC = vasOrderService.GetDetailStatus(detail);
        }

        private vas_pick_detail UpdatePick(vas_pick_detail pick)
        {
            CheckHasAllocatedQty(pick);
            // The full allocated quantity becomes picked; a pick cannot take only part of it.
            pick.PICKED_QTY = pick.ALLOCATED_QTY;
            pick.ALLOCATED_QTY = 0;
            pick.VAS_STATUS_SC = VasStatus.Picked;
            FillService.AutoFillModelData(pick);

            unitOfWork.Update(pick);

            return pick;
        }

        private void SaveInvTrans(vas_pick_detail pick)
        {
            unitOfWork.Insert(invTransRecord.GenerateVasPickInvTrans(unity, pick, pick.PICKED_QTY.GetDecValue()));
        }

        private void UpdateInventory(vas_pick_detail pick)
        {
            // The quantity passed is PICKED_QTY, with null treated as 0, and unitOfWork.ExecuteSql
            // is handed in to run the statement.
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, pick, "vas_pick_detail", "Y", InvOperationType.Pick, pick.PICKED_QTY.GetValueOrDefault(), null, false, unitOfWork.ExecuteSql);
        }

        protected override bool IsStepInCompleted()
        {
            // Example: VAS_QTY 10, picked 6 and processed 2 give 8 < 10, so the step is still in
            // progress.
            if (ProcessOrderDetails.Any(n =>
                n.VAS_PICKED_QTY + n.VASED_QTY <
                n.VAS_QTY))
            {
                return true;
            }
            if (AllOrderDetails.Count > ProcessOrderDetails.Count)
            {
                if (AllOrderDetails.Any(n =>
                    n.VAS_PICKED_QTY + n.VASED_QTY <
                    n.VAS_QTY))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void UpdateOrderInfo()
        {
        }

        #region 检查
        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待拣货的数据"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID));
            }
        }

        private void CheckHasAllocatedQty(vas_pick_detail pick)
        {
            // Zero or negative allocation rejects the pick; picks earlier in the same loop are
            // already queued on unitOfWork by then.
            if (pick.ALLOCATED_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有分配量"), C.R("VAS_ORDER_ID"), Order.VAS_ORDER_ID, C.R("VAS_PICK_GUID"), pick.VAS_PICK_GUID));
            }
        }
        #endregion

        public void SetProcessData(List<vas_pick_detail> picks)
        {
            // The list is stored as given, and it replaces any list set before.
            this.processData = picks;
        }
    }
}
