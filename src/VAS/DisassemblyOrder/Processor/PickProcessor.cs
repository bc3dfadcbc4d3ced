/*
 * Carries out the picking step of a disassembly order. SetProcessData supplies the pick rows.
 * Process (from the base flow) then checks that allocation ran, that there are rows, and that the
 * order has allocated quantity. For each row it moves the allocated quantity to picked, writes an
 * inventory transaction and updates inventory as a pick. Afterwards UpdateOrderInfo moves the same
 * total from the order's allocated quantity to its picked quantity.
 */
using AutoMapper;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ExecuteProcessor;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using System.Collections.Generic;
using System.Linq;
using C = Quantum.FrameWorkCore.WebUI.C;
using E = Quantum.FrameWorkCore.ExceptionEx;
using IWmsWorkContext = Quantum.Framework.IWmsWorkContext;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public class PickProcessor : DisassemblyExecuteFlowAbstratorProcessor, IDisassemblyPickDataProvide
    {
        /// <summary>
        /// 处理数据
        /// </summary>
        private List<disassembly_pick_detail> processData;

        /// <summary>
        /// 处理数据
        /// </summary>
        private List<disassembly_pick_detail> ProcessData
        {
            get
            {
                // If SetProcessData was never called, or was called with null, this is an empty
                // list and CheckHasProcessData rejects the run.
                if (processData == null)
                {
                    processData = new List<disassembly_pick_detail>();
                }
                return processData;
            }
        }

        public PickProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 操作步骤
        /// </summary>
        public override int Step { get { return DisassemblyOrderStep.Picked; } }

        /// <summary>
        /// 执行业务代码
        /// </summary>
        protected override void DoProcess()
        {
            // The order-level checks run before any row is touched.
            CheckStatus();
            CheckHasProcessData();
            CheckHasAllocatedQty();
            Pick(ProcessData);
        }

        /// <summary>
        /// 检查是否有分配量
        /// </summary>
        private void CheckHasAllocatedQty()
        {
            // Zero or negative allocated quantity on the order blocks picking.
            if (Order.ALLOCATED_QTY <= 0)
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]没有分配数量不能进行拣货"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 检查状态
        /// </summary>
        private void CheckStatus()
        {
            var allocateStatus = relatedData.GetStatus(AssemblyOrderStep.Allocated);
            // If the allocation status has no EXECUTE_B_DATE, allocation never ran.
            if (!allocateStatus.EXECUTE_B_DATE.HasValue)
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]未执行分配,不能进行拣货"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 拣货
        /// </summary>
        /// <param name="picks"></param>
        private void Pick(List<disassembly_pick_detail> picks)
        {
            foreach (var pick in picks)
            {
                // The order of these calls matters: UpdatePick sets PICKED_QTY, and the
                // transaction and inventory update then read it.
                UpdatePick(pick);
                SaveInvTrans(pick);
                UpdateInventory(pick);
            }
        }

        /// <summary>
        /// 更新拣货单
        /// </summary>
        /// <param name="pick"></param>
        /// <returns></returns>
        private disassembly_pick_detail UpdatePick(disassembly_pick_detail pick)
        {
            CheckHasAllocatedQty(pick);
            // The whole allocated quantity becomes picked and overwrites any earlier PICKED_QTY;
            // for example, allocated 5 becomes picked 5 with allocated 0.
            pick.PICKED_QTY = pick.ALLOCATED_QTY;
            pick.ALLOCATED_QTY = 0;
            pick.DISASSEMBLY_STATUS = DisassemblyOrderStatus.Picked.ToString();
            FillService.AutoFillModelData(pick);
            unitOfWork.Update(pick);
            return pick;
        }

        /// <summary>
        /// 保存库存事务
        /// </summary>
        /// <param name="pick"></param>
        private void SaveInvTrans(disassembly_pick_detail pick)
        {
            unitOfWork.Insert(invTransRecord.GenerateDisassemblyInvTrans(unity, oldUnitOfWork, pick
               , (pick.PICKED_QTY).GetDecValue(), Order));
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="pick"></param>
        private void UpdateInventory(disassembly_pick_detail pick)
        {
            // The pick row is mapped to a shipping pick row so the shared inventory routine can
            // process it as a pick of PICKED_QTY; a null PICKED_QTY counts as 0.
            var pickDetail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(pick);
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, pickDetail, "shipping_pick_detail", "Y", InvOperationType.Pick
                , pick.PICKED_QTY.GetValueOrDefault(), null, updateSql: unitOfWork.ExecuteSql);
        }

        /// <summary>
        /// 步骤是否完成
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            // Returns false once the step is done, meaning picked alone, or picked plus confirmed
            // disassembled, reaches the order quantity. For example, order 10, picked 6, confirmed
            // 4 gives false, while picked 6, confirmed 2 gives true.
            if (Order.PICKED_QTY >= Order.DISASSEMBLY_QTY || Order.PICKED_QTY + DisassemblyConfirmQty >= Order.DISASSEMBLY_QTY)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新订单信息
        /// </summary>
        protected override void UpdateOrderInfo()
        {
            // This runs after Pick, so each row's PICKED_QTY already holds its former allocation.
            // Rows allocated 3 and 5 move 8 from the order's ALLOCATED_QTY to its PICKED_QTY.
            decimal total = ProcessData.Sum(n => n.PICKED_QTY.Value);
            Order.ALLOCATED_QTY = Order.ALLOCATED_QTY - total;
            Order.PICKED_QTY = Order.PICKED_QTY + total;
        }

        /// <summary>
        /// 检查是否有处理数据
        /// </summary>
        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]没有待拣货的数据"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 检查是否有分配量
        /// </summary>
        /// <param name="pick">拣货单</param>
        private void CheckHasAllocatedQty(disassembly_pick_detail pick)
        {
            // This row-level check is called from UpdatePick, and its message names the pick id.
            if (pick.ALLOCATED_QTY <= 0)
            {
                throw new E.BusinessException(
                    string.Format(C.R("{0}[{1}]{2}[{3}]没有分配量"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID,
                    C.R("DISASSEMBLY_PICK_ID"), pick.DISASSEMBLY_PICK_ID));
            }
        }

        /// <summary>
        /// 设置处理数据
        /// </summary>
        /// <param name="picks"></param>
        public void SetProcessData(List<disassembly_pick_detail> picks)
        {
            // Replaces the rows to pick; a null list is read back as empty.
            processData = picks;
        }
    }
}
