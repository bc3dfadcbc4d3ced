/*
 * Reverses picking on a disassembly order by moving picked quantity on each pick line back to
 * allocated. Lines and the quantity to cancel come from SetProcessData; by default every pick line
 * with a positive PICKED_QTY is taken with its whole picked quantity. DoProcess checks that there
 * is something to cancel and that the order has picked quantity. For each line it then checks the
 * line is still picked and has no disassembly detail, writes a cancel inventory transaction,
 * adjusts inventory with the Pick operation and updates the line. UpdateOrderInfo applies the same
 * totals to the order, and IsStepProcessing decides between a partly picked status and the
 * previous step's status.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using static Quantum.FrameWorkCore.WebUI.C;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    
    public class CancelPickProcessor : DisassemblyCancelFlowAbstratorProcessor, IDisassemblyCancelPickDataProvide
    {
        /// <summary>
        /// Maps each pick line to the quantity to cancel on it.
        /// </summary>
        private Dictionary<disassembly_pick_detail, decimal> processData;

        public CancelPickProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        private Dictionary<disassembly_pick_detail, decimal> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    // Default selection: every pick line with picked stock, cancelling all of it.
                    processData = relatedData.GetPickDetails().Where(w => w.PICKED_QTY > 0).ToDictionary(t => t,
                        v => v.PICKED_QTY.GetValueOrDefault());
                }
                
                return processData;
            }
        }

        public override int Step => DisassemblyOrderStep.Picked;

        protected override void DoProcess()
        {
            CheckHasProcessData();
            CheckHasAllocatedQty();

            foreach (KeyValuePair<disassembly_pick_detail, decimal> keyValuePair in ProcessData)
            {
                CheckHasAllocatedQty(keyValuePair.Key);
                // A line already referenced by a disassembly detail through DISASSEMBLY_PICK_ID
                // can't be unpicked, and the whole run stops.
                CheckExistDisassemblyDetail(keyValuePair.Key);
                SaveInvTrans(keyValuePair.Key, keyValuePair.Value);
                // Inventory is adjusted before UpdatePickDetail changes the line, so the
                // shipping_pick_detail mapped from it still carries the quantities from before the
                // cancel.
                UpdateInventory(keyValuePair.Key, keyValuePair.Value);
                UpdatePickDetail(keyValuePair.Key, keyValuePair.Value);
            }
        }

        private void CheckExistDisassemblyDetail(disassembly_pick_detail key)
        {
            if (relatedData.GetDetails().Where(w => w.DISASSEMBLY_PICK_ID == key.DISASSEMBLY_PICK_ID).Any())
            {
                throw new BusinessException(R("VAS_000142"));
            }
        }

        /// <summary>
        /// 保存事务
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="qty"></param>
        private void SaveInvTrans(disassembly_pick_detail pick, decimal qty)
        {
            unitOfWork.Insert(invTransRecord.GenerateCancelDisassemblyInvTrans(unity, pick, CommonMethod.GetDecValue(qty)));
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        /// <param name="pick"></param>
        /// <param name="qty"></param>
        private void UpdateInventory(disassembly_pick_detail pick, decimal qty)
        {
            shipping_pick_detail detail = WmsAutoMapper.Mapper.Map<disassembly_pick_detail, shipping_pick_detail>(pick);
            // Runs the inventory procedure with the Pick operation and the value
            // CommonMethod.GetDecReduce gives for 0 and qty, through this unit of work's
            // ExecuteSql.
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, detail, "shipping_pick_detail",
                "N",
                InvOperationType.Pick, CommonMethod.GetDecReduce(0, qty), null, false, unitOfWork.ExecuteSql);
        }

        /// <summary>
        /// 更新发货明细分配数量
        /// </summary>
        /// <param name="pickDetail"></param>
        /// <param name="qty"></param>
        private void UpdatePickDetail(disassembly_pick_detail pickDetail, decimal qty)
        {
            // Example: picked 5 and allocated 0; cancelling 2 leaves picked 3, allocated 2 and
            // status PartPicked, while cancelling all 5 leaves New.
            pickDetail.PICKED_QTY = pickDetail.PICKED_QTY - qty;
            pickDetail.ALLOCATED_QTY = pickDetail.ALLOCATED_QTY + qty;
            pickDetail.DISASSEMBLY_STATUS = pickDetail.PICKED_QTY == 0
                ? AssemblyOrderStatus.New.ToString()
                : AssemblyOrderStatus.PartPicked.ToString();
            unitOfWork.Update(pickDetail);
        }

        /// <summary>
        /// 检查是否存在发货拣货信息
        /// </summary>
        private void CheckHasAllocatedQty()
        {
            // Order-level guard: without picked quantity on the order there is nothing to cancel.
            if (Order.PICKED_QTY <= 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]没有拣货数量不能进行取消拣货"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        /// <summary>
        /// 检查发货数量是否符合要求
        /// </summary>
        /// <param name="key"></param>
        private void CheckHasAllocatedQty(disassembly_pick_detail key)
        {
            // Line-level guard on the line's current PICKED_QTY.
            if (key.PICKED_QTY <= 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]没有拣货数量不能进行取消拣货"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        protected override bool IsStepProcessing()
        {
            // While the order still has picked quantity the step stays in progress, so the base
            // class sets the partial status. At zero it returns the order to the previous step's
            // status.
            return Order.PICKED_QTY > 0;
        }

        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(R("{0}[{1}]没有需要取消拣货的数据"),
                    R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
        }

        public void SetProcessData(Dictionary<disassembly_pick_detail, decimal> processData)
        {
            this.processData = processData;
        }

        protected override void UpdateOrderInfo()
        {
            // 计算发货单级别的已分配数量
            decimal pickQty = ProcessData.Values.Sum(n => n);
            // Moves the cancelled total from picked back to allocated on the order, mirroring
            // UpdatePickDetail for each line.
            Order.ALLOCATED_QTY = Order.ALLOCATED_QTY + pickQty;
            Order.PICKED_QTY = Order.PICKED_QTY - pickQty;
        }
    }
}
