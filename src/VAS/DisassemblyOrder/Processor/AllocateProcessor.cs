/*
 * Allocates stock to a disassembly order. Each supplied pick candidate becomes a new
 * disassembly_pick_detail line on the order, and the candidate's ALLOCATED_QTY is booked against
 * inventory through the inventory procedure with the Allocate operation. Candidates are set
 * through SetProcessData. DoProcess rejects an empty set, builds and inserts one pick line per
 * candidate, and stores the new lines on the context's DisassmblyProcessResult. UpdateOrderInfo
 * adds the candidates' allocated total to the order, and IsStepInCompleted tells the base flow
 * whether the order's quantity is covered.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public partial class AllocateProcessor : DisassemblyExecuteFlowAbstratorProcessor, IDisassemblyAllocateDataProvide
    {
        /**
         * 待分配的数据
         */
        private List<ShippingPickDetailQueryDTO> processData;

        /// <summary>
        /// 最大明细ID
        /// </summary>
        private decimal? maxLineId;


        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="unity">上下文</param>
        public AllocateProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// 待分配处理的数据
        /// </summary>
        private List<ShippingPickDetailQueryDTO> ProcessData
        {
            get
            {
                // Without SetProcessData the candidates fall back to an empty list, so
                // CheckHasProcessData reports that there is nothing to allocate.
                if (processData == null)
                {
                    processData = new List<ShippingPickDetailQueryDTO>();
                }

                return processData;
            }
        }

        public override int Step => DisassemblyOrderStep.Allocated;

        /// <summary>
        /// 最大明细ID
        /// </summary>
        public decimal MaxLineId
        {
            get
            {
                // Computed once from the highest LINE_ID among the order's existing pick lines, or
                // 0 when there are none, and then cached. Pick lines created in the same run keep
                // counting from the cached value instead of querying again.
                if (maxLineId == null)
                {
                    disassembly_pick_detail data = relatedData.GetPickDetails().OrderByDescending(n => n.LINE_ID)
                        .FirstOrDefault();
                    maxLineId = data?.LINE_ID ?? 0;
                }

                return maxLineId.Value;
            }
            set
            {
                maxLineId = value;
            }
        }

        /// <summary>
        /// 分配目标发货单
        /// </summary>
        /// <param name="dtos">发货单明细</param>
        /// <returns></returns>
        private List<disassembly_pick_detail> Allocate(List<ShippingPickDetailQueryDTO> dtos)
        {
            List<disassembly_pick_detail> result = new List<disassembly_pick_detail>();
            // Each candidate is inserted and booked against inventory before the next one, so a
            // candidate that fails its quantity check stops the loop after the earlier ones have
            // been processed.
            foreach (ShippingPickDetailQueryDTO item in dtos)
            {
                // 创建分配明细
                disassembly_pick_detail pick = CreatePick(item);
                // 扣减库存
                UpdateInventory(pick);
                result.Add(pick);
            }

            return result;
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="pick"></param>
        /// <summary>
        /// Allocates the supplied pick candidates; the new pick lines are handed back through the
        /// request's DisassmblyProcessResult.
        /// </summary>
        protected override void DoProcess()
        {
            CheckHasProcessData();
            // The new lines are not returned; they are stored on the DisassmblyProcessResult
            // resolved from the context.
            unity.Resolve<DisassmblyProcessResult>().Picks = Allocate(ProcessData);
        }

        /// <summary>
        /// A new pick line of the order for one candidate, numbered after the order's last pick
        /// line, with nothing handed over, picked or disassembled yet.
        /// </summary>
        private disassembly_pick_detail CreatePick(ShippingPickDetailQueryDTO item)
        {
            CheckHasAllocatedQty(item);
            // The candidate's fields are mapped first; the assignments below override them with
            // the order's id, warehouse, owners and disassembly location.
            var pick = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, disassembly_pick_detail>(item);
            pick.DISASSEMBLY_PICK_ID = GenerateId(item);
            pick.DISASSEMBLY_ID = Order.DISASSEMBLY_ID;
            pick.WH_ID = Order.WH_ID;
            pick.TO_LOC = Order.DISASSEMBLY_LOC;
            pick.OWNER_ID = Order.OWNER_ID;
            pick.SKU_OWNER_ID = Order.SKU_OWNER_ID;
            pick.LINE_ID = ++MaxLineId;
            pick.DISASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
            pick.HANDOVER_STATUS_SC = HandOverStatusEnum.New;
            pick.HAVDOVER_QTY = 0;
            pick.PICKED_QTY = 0;
            pick.DISASSEMBLED_QTY = 0;
            FillService.AutoFillModelData(pick);
            unitOfWork.Insert(pick);
            return pick;
        }

        private void UpdateInventory(disassembly_pick_detail pick)
        {
            // The inventory procedure takes a shipping_pick_detail, so the new pick line is mapped
            // to one. The Allocate operation uses the line's ALLOCATED_QTY and runs its SQL
            // through this unit of work's ExecuteSql.
            shipping_pick_detail detail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(pick);
            
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, detail, "shipping_pick_detail",
                "N",
                InvOperationType.Allocate, pick.ALLOCATED_QTY.Value, null, false, unitOfWork.ExecuteSql);
        }

        /// <summary>
        /// 生成ID
        /// </summary>
        /// <returns></returns>
        private string GenerateId(ShippingPickDetailQueryDTO item)
        {
            // Ids come from the number sequence named DISASSEMBLY_PICK_DETAIL; the candidate does
            // not affect the result.
            return nextNumberGenService.GenNextNumStr("DISASSEMBLY_PICK_DETAIL");
        }

        /// <summary>
        /// Returns false, meaning the step is complete, once allocated plus picked covers
        /// DISASSEMBLY_QTY; otherwise DisassemblyConfirmQty is added and the test is repeated.
        /// Example: quantity 10, allocated 6 and picked 2 give 8, which fails the first test; a
        /// confirm quantity of 2 reaches 10, so the step counts as complete.
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            // 全分配
            if (Order.ALLOCATED_QTY + Order.PICKED_QTY >= Order.DISASSEMBLY_QTY)
            {
                return false;
            }

            // 加上确认数量后全分配
            return !(Order.ALLOCATED_QTY + Order.PICKED_QTY + DisassemblyConfirmQty >= Order.DISASSEMBLY_QTY);
        }

        /// <summary>
        /// 更新分配数量
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            // Adds the candidates' total ALLOCATED_QTY to the order; for example, candidates of 3
            // and 2 raise it by 5.
            decimal pickQty = ProcessData.Sum(n => n.ALLOCATED_QTY).GetValueOrDefault();
            Order.ALLOCATED_QTY += pickQty;
        }

        /// <summary>
        /// 检查有没有数据
        /// </summary>
        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]没有待分配的数据"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 检查数据是否要分配符合要求
        /// </summary>
        /// <param name="item"></param>
        private void CheckHasAllocatedQty(ShippingPickDetailQueryDTO item)
        {
            // Every candidate must carry a positive allocation; a zero or negative one aborts the
            // whole run.
            if (item.ALLOCATED_QTY <= 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]分配量必须大于0"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 设置处理的数据
        /// </summary>
        /// <param name="picks"></param>
        public void SetProcessData(List<ShippingPickDetailQueryDTO> picks)
        {
            // Replaces the candidates; passing null makes ProcessData an empty list on its next
            // read.
            processData = picks;
        }

        /// <summary>
        /// Carries the pick lines created by DoProcess back to the caller.
        /// </summary>
        public class DisassmblyProcessResult
        {
            /**
             * 分配明细
             */
            public List<disassembly_pick_detail> Picks { get; set; }
        }
    }
}
