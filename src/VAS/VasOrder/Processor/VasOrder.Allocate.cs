/*
 * Turns a list of pick candidates into new VAS pick lines for the current order. A caller first
 * supplies candidates with SetProcessData. DoProcess then rejects an empty list. For each
 * candidate, Allocate builds and inserts a pick, runs the inventory allocation procedure and adds
 * the allocated quantity to the order line with the same LINE_ID. The created picks are stored on
 * a VasOrderProcessResult resolved from the work context, and IsStepInCompleted reports whether
 * any order line is still short of its VAS quantity.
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
using SCM.WMS7.Service.VAS.VasOrder.Processor;

namespace SCM.WMS7.Service.VAS.VasOrder.Processor
{
    public class AllocateProcessor : VasOrderExecuteFlowAbstratorProcessor, IVasOrderAllocateDataProvide
    {
        public override int Step => VasOrderStep.Allocated;

        /// <summary>
        /// Candidates for allocation; null until SetProcessData assigns it or the ProcessData
        /// getter creates an empty list on first read.
        /// </summary>
        List<ShippingPickDetailQueryDTO> processData;

        public AllocateProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        List<ShippingPickDetailQueryDTO> ProcessData
        {
            get
            {
                // Lazy creation means that DoProcess without a prior SetProcessData sees an empty
                // list, and CheckHasProcessData throws.
                if (processData == null)
                {
                    processData = new List<ShippingPickDetailQueryDTO>();
                }
                return processData;
            }
        }

        /// <summary>
        /// Allocates the supplied pick candidates; the new pick lines are handed back through the
        /// request's VasOrderProcessResult.
        /// </summary>
        protected override void DoProcess()
        {
            CheckHasProcessData();
            // The picks are published on the VasOrderProcessResult obtained from unity rather than
            // returned to the caller.
            unity.Resolve<VasOrderProcessResult>().Picks = Allocate(ProcessData);
        }

        /// <summary>
        /// 分配
        /// </summary>
        /// <param name="dtos"></param>
        List<vas_pick_detail> Allocate(List<ShippingPickDetailQueryDTO> dtos)
        {
            List<vas_pick_detail> resultPicks = new List<vas_pick_detail>();
            foreach (var dto in dtos)
            {
                // CreatePick has already queued the insert, and the LINE_ID it sets on the pick is
                // what links the pick to its order line.
                var pick = CreatePick(dto);

                var detail = ProcessOrderDetails.FirstOrDefault(f => f.LINE_ID == pick.LINE_ID);
                // Inventory is updated before the line total; both use the pick's ALLOCATED_QTY
                // mapped from the candidate.
                UpdateInventory(pick);
                UpdateDetail(detail, pick);

                resultPicks.Add(pick);
            }

            return resultPicks;

        }

        /// <summary>
        /// 更新分配量
        /// </summary>
        /// <param name="detail"></param>
        private void UpdateDetail(vas_order_detail detail, vas_pick_detail pick)
        {
            // The amount is added, so two picks on one line with 4 and 6 raise VAS_ALLOCATED_QTY
            // by 10.
            detail.VAS_ALLOCATED_QTY += pick.ALLOCATED_QTY;
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="pick"></param>
        private void UpdateInventory(vas_pick_detail pick)
        {
            // Runs the inventory procedure with InvOperationType.Allocate and flag N for the
            // pick's allocated quantity, passing oldUnitOfWork and executing SQL through
            // unitOfWork.ExecuteSql.
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, pick, nameof(vas_pick_detail), "N", InvOperationType.Allocate, pick.ALLOCATED_QTY.Value, null, false, unitOfWork.ExecuteSql);
        }
        /// <summary>
        /// 创建拣货
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        vas_pick_detail CreatePick(ShippingPickDetailQueryDTO item)
        {
            // Checked first, so a zero or negative quantity throws before anything is mapped or
            // inserted.
            CheckHasAllocatedQty(item);
            // Mapping copies the candidate's fields; the lines below then overwrite the
            // order-level values, reset the progress counters to 0 and set the flags to N.
            var pick = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, vas_pick_detail>(item);
            pick.VAS_PICK_GUID = GenerateId();
            pick.VAS_ORDER_ID = Order.VAS_ORDER_ID;
            pick.WH_ID = Order.WH_ID;
            pick.TO_LOC = Order.VAS_LOC;
            pick.OWNER_ID = Order.OWNER_ID;
            pick.SKU_OWNER_ID = Order.SKU_OWNER_ID;
            // A missing ORDER_LINE_ID is taken as its type's default value before conversion.
            pick.LINE_ID = item.ORDER_LINE_ID.GetValueOrDefault().ToIntNum();
            pick.VAS_STATUS_SC = DisassemblyOrderStatus.New;
            pick.HANDOVER_STATUS_SC = HandOverStatusEnum.New;
            pick.HAVDOVER_QTY = 0;
            pick.PICKED_QTY = 0;
            pick.VASED_QTY = 0;
            pick.IS_EDI_SYNC = "N";
            pick.IS_CREATE_DEVICE_TASK = "N";
            // Fills the remaining model fields before the insert, so the queued row carries them.
            FillService.AutoFillModelData(pick);
            unitOfWork.Insert(pick);
            return pick;
        }

        string GenerateId()
        {
            // Format N gives 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N");
        }

        protected override bool IsStepInCompleted()
        {
            // A line counts as open while allocated + picked + VASed is below VAS_QTY; for
            // example, VAS_QTY 10 with 4 allocated and 3 picked gives 7 < 10, so the result is
            // true.
            if (ProcessOrderDetails.Any(n => (n.VAS_ALLOCATED_QTY + n.VAS_PICKED_QTY + n.VASED_QTY) < n.VAS_QTY))
            {
                return true;
            }
            // Only when the order has lines outside this run are all of its lines checked as well.
            if (AllOrderDetails.Count > ProcessOrderDetails.Count)
            {
                //有未参与本次计算的行，检查是否已经完成
                if (AllOrderDetails.Any(n => (n.VAS_ALLOCATED_QTY + n.VAS_PICKED_QTY + n.VASED_QTY) < n.VAS_QTY))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// 验证是否有待分配的网单行
        /// </summary>
        void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]没有待分配的数据".R(), nameof(vas_order.VAS_ORDER_ID).R(), Order.VAS_ORDER_ID));
            }
        }
        /// <summary>
        /// 验证是否有待分配数量
        /// </summary>
        /// <param name="item"></param>
        void CheckHasAllocatedQty(ShippingPickDetailQueryDTO item)
        {
            // Any candidate with a quantity of zero or less aborts the whole allocation with a
            // business error naming the order.
            if (item.ALLOCATED_QTY <= 0)
            {
                throw new BusinessException(string.Format("{0}[{1}]分配量必须大于0".R(), nameof(vas_order.VAS_ORDER_ID).R(), Order.VAS_ORDER_ID));
            }
        }
        /// <summary>
        /// 结果数据的详情
        /// </summary>
        public class VasOrderProcessResult
        {
            public List<vas_pick_detail> Picks { get; set; }
        }
        /// <summary>
        /// Replaces the candidate list; it must be called before DoProcess, or the run fails on an
        /// empty list.
        /// </summary>
        public void SetProcessData(List<ShippingPickDetailQueryDTO> picks)
        {
            this.processData = picks;
        }

        /// <summary>
        /// The empty override means this processor adds no order-level update of its own.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
        }
    }
}
