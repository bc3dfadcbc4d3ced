/*
 * Reverses picking on an assembly work order. For each pick detail with a quantity to cancel, it
 * inserts an inventory transaction and passes a shipping-pick copy of the detail to the inventory
 * routine. It then moves that quantity from picked back to allocated on the pick detail and on its
 * BOM line. The working set is a dictionary of pick detail to quantity, either supplied through
 * SetProcessData or built on first read from the order's pick details. The BOM lines and the
 * processing check are derived from that dictionary, and the order header is left as it is.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI.HttpAspNetCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 组装取消拣货处理器
    /// </summary>
    public class CancelPickProcessor : AssemblyCancelFlowAbstratorProcessor, IAssemblyCancelPickDataProvide
    {
        /// <summary>
        /// Pick detail mapped to the quantity to cancel; stays null until ProcessData is read or
        /// SetProcessData assigns it.
        /// </summary>
        private Dictionary<assembly_pick_detail, decimal> processData;

        public CancelPickProcessor(IWmsWorkContext unity) : base(unity)
        {

        }

        /// <summary>
        /// 要处理的SKU分配明细，本次分配数量
        /// </summary>
        private Dictionary<assembly_pick_detail, decimal> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    // Only rows with a positive picked quantity are kept, each mapped to its full
                    // picked quantity; rows picked 5, 0 and null yield one entry, valued 5.
                    processData = relatedData.GetPickDetails().Where(w => w.PICKED_QTY.GetValueOrDefault() > 0).ToDictionary(t => t, v => v.PICKED_QTY.GetValueOrDefault());
                }
                return processData;
            }
        }

        /// <summary>
        /// 获取要处理的bom单详情记录
        /// </summary>
        protected override List<assembly_bom_detail> ProcessBomDetails
        {
            get
            {
                // Each read calls GetBomDetails again; several pick details on one line collapse
                // to a single line id.
                var allLineIds = ProcessData.Select(s => s.Key.LINE_ID.GetValueOrDefault()).Distinct().ToList();
                return relatedData.GetBomDetails(allLineIds, true);
            }
        }

        public override int Step
        {
            get
            {
                return AssemblyOrderStep.Picked;
            }
        }

        protected override void DoProcess()
        {
            // Both checks run before any write and read the field directly, so processData must
            // already hold a dictionary from SetProcessData or an earlier read of ProcessData.
            CheckHasProcessData();
            CheckIsConsumables();

            foreach (var data in ProcessData)
            {
                // The BOM line is matched to the pick detail by LINE_ID.
                var bom = ProcessBomDetails.FirstOrDefault(f => f.LINE_ID == data.Key.LINE_ID);

                // The transaction is inserted before the inventory call and the two in-memory
                // quantity updates.
                SaveInvTrans(data.Key, data.Value);
                UpdateInventory(data.Key, data.Value);
                UpdatePickDetail(data.Key, data.Value);
                UpdateBomDetail(bom, data.Value);
            }
        }

        /// <summary>
        /// 保存事务
        /// </summary>
        private void SaveInvTrans(assembly_pick_detail pick, decimal qty)
        {
            unitOfWork.Insert(invTransRecord.GenerateAssemblyCancelPickInvTrans(unity, pick, CommonMethod.GetDecValue(qty)));
        }

        /// <summary>
        /// 更新库存
        /// </summary>
        private void UpdateInventory(assembly_pick_detail pick, decimal qty)
        {
            var pickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(pick);

            // The inventory routine receives the mapped copy, the table name
            // "shipping_pick_detail", the flag "N" and the Pick operation, plus the GetDecReduce
            // result over 0 and qty; its SQL runs through unitOfWork.ExecuteSql.
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, pickDetail, "shipping_pick_detail", "N", InvOperationType.Pick, CommonMethod.GetDecReduce(new decimal?[] { 0, qty }), null, false, unitOfWork.ExecuteSql);
        }

        /// <summary>
        /// 更新bom详情已拣货数量
        /// </summary>
        private void UpdateBomDetail(assembly_bom_detail detail, decimal qty)
        {
            // Allocated 3 and picked 5 with qty 5 become allocated 8 and picked 0.
            detail.ALLOCATED_QTY = detail.ALLOCATED_QTY + qty;
            detail.PICKED_QTY = detail.PICKED_QTY - qty;
        }

        /// <summary>
        /// 更新组装或销毁detail
        /// </summary>
        private void UpdatePickDetail(assembly_pick_detail pickDetail, decimal qty)
        {
            pickDetail.ALLOCATED_QTY = pickDetail.ALLOCATED_QTY + qty;
            pickDetail.PICKED_QTY = pickDetail.PICKED_QTY - qty;

            // A partial cancel of 2 from picked 5 leaves 3 and sets PartPicked; only a picked
            // quantity of exactly 0 returns the detail to New.
            pickDetail.ASSEMBLY_STATUS = (pickDetail.PICKED_QTY == 0) ? AssemblyOrderStatus.New.ToString() : AssemblyOrderStatus.PartPicked.ToString();
        }

        /// <summary>
        /// 检查是否在处理中
        /// 有bom详情已拣货数量大于0则认为处理中
        /// </summary>
        /// <returns></returns>
        protected override bool IsStepProcessing()
        {
            // Any processed BOM line still holding a picked quantity means picking is still in
            // progress.
            if (ProcessBomDetails.Any(n => n.PICKED_QTY > 0))
            {
                return true;
            }

            // The wider scan over all BOM lines runs only when the order has lines outside the
            // processed set.
            if (this.AllBomDetails.Count > ProcessBomDetails.Count)
            {
                if (this.AllBomDetails.Any(n => n.PICKED_QTY > 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 检查处理数据
        /// </summary>
        private void CheckHasProcessData()
        {
            if (processData.Count == 0)
            {
                throw new BusinessException(string.Format(
                    "{0}[{1}]没有需要取消拣货的数据".R(),
                    "ASSEMBLY_ID".R(),
                    Order.ASSEMBLY_ID
                ));
            }
        }

        /// <summary>
        /// 检查是否散装物料
        /// </summary>
        private void CheckIsConsumables()
        {
            // One consumable over-allocated row rejects the whole cancel, before anything is
            // written.
            if (processData.Keys.Any(i => i.IS_CONSUMABLES_OVER_ALLOCATE == "Y"))
            {
                throw new BusinessException("VAS_000042".R());
            }
        }

        /// <summary>
        /// A dictionary assigned before the first read of ProcessData replaces the lazy build from
        /// pick details.
        /// </summary>
        public void SetProcessData(Dictionary<assembly_pick_detail, decimal> processData)
        {
            this.processData = processData;
        }

        protected override void UpdateOrderInfo()
        {
            // The order header status is not changed by cancelling picks.
            return;
        }
    }
}
