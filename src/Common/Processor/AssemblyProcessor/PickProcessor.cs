/*
 * Carries out the pick step of an assembly order, turning allocated pick rows into picked quantity
 * and stock movements. SetProcessData groups the given pick rows by BOM line and pairs each group
 * with its BOM detail. DoProcess checks that allocation has run and that there is data. For each
 * line it then moves every pick's allocated quantity to picked, writes an inventory transaction
 * and an inventory update, and adds the totals to the BOM detail. IsStepInCompleted reports
 * whether any line still falls short in picked plus assembled quantity.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public class PickProcessor : AssemblyExecuteFlowAbstratorProcessor, IAssemblyPickDataProvide
    {
        /// <summary>
        /// Each BOM detail maps to the pick rows of its line. The dictionary is created lazily, so
        /// ProcessBomDetails and the no-data check work even before SetProcessData.
        /// </summary>
        private Dictionary<assembly_bom_detail, List<assembly_pick_detail>> processData;

        public PickProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        private Dictionary<assembly_bom_detail, List<assembly_pick_detail>> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    processData = new Dictionary<assembly_bom_detail, List<assembly_pick_detail>>();
                }
                return processData;
            }
        }

        protected override List<assembly_bom_detail> ProcessBomDetails => ProcessData.Keys.ToList();

        public override int Step => AssemblyOrderStep.Picked;

        /// <summary>
        /// The order within each line matters. UpdatePick must set PICKED_QTY before SaveInvTrans
        /// and UpdateBomDetail read it.
        /// </summary>
        protected override void DoProcess()
        {
            CheckStatus();
            CheckHasProcessData();
            foreach (var item in ProcessData)
            {
                CheckHasAllocatedQty(item.Key);
                Pick(item.Key, item.Value);
                UpdateBomDetail(item.Key, item.Value);
            }
        }

        /// <summary>
        /// This is the line-level guard: a BOM line with nothing allocated stops the whole run,
        /// whatever its pick rows hold.
        /// </summary>
        private void CheckHasAllocatedQty(assembly_bom_detail detail)
        {
            if (detail.ALLOCATED_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]分配数量不能进行拣货"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID, C.R("LINE_ID"), detail.LINE_ID));
            }
        }

        /// <summary>
        /// Picking requires the order's allocation step to have an EXECUTE_B_DATE value.
        /// </summary>
        private void CheckStatus()
        {
            if(!relatedData.GetStatus(AssemblyOrderStep.Allocated).EXECUTE_B_DATE.HasValue)
                throw new BusinessException(string.Format(C.R("{0}[{1}]未执行分配,不能进行拣货"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID));
        }

        private void Pick(assembly_bom_detail detail, List<assembly_pick_detail> picks)
        {
            foreach (var pick in picks)
            {
                UpdatePick(detail, pick);
                SaveInvTrans(pick);
                UpdateInventory(pick);
            }
        }
        /// <summary>
        /// Moves the whole allocated quantity to picked. For example, ALLOCATED_QTY 5 becomes
        /// PICKED_QTY 5 and ALLOCATED_QTY 0. Any earlier PICKED_QTY on the row is replaced, not
        /// added to.
        /// </summary>
        private assembly_pick_detail UpdatePick(assembly_bom_detail detail, assembly_pick_detail pick)
        {
            CheckHasAllocatedQty(detail, pick);

            pick.PICKED_QTY = pick.ALLOCATED_QTY;
            pick.ALLOCATED_QTY = 0;
            pick.ASSEMBLY_STATUS = AssemblyOrderStatus.Picked.ToString();
            FillService.AutoFillModelData(pick);
            unitOfWork.Update(pick);
            return pick;
        }

        /// <summary>
        /// The transaction quantity is the PICKED_QTY that UpdatePick has just set.
        /// </summary>
        private void SaveInvTrans(assembly_pick_detail pick)
        {
            unitOfWork.Insert(invTransRecord.GenerateAssemblyInvTrans(unity, oldUnitOfWork, pick, pick.PICKED_QTY.GetDecValue(), Order));
        }

        /// <summary>
        /// Maps the assembly pick onto a shipping pick so the shared inventory routine can apply it
        /// as a pick operation, with its SQL run through the current unit of work.
        /// </summary>
        private void UpdateInventory(assembly_pick_detail pick)
        {
            var shippingPick = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(pick);
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, shippingPick, "shipping_pick_detail", "Y", InvOperationType.Pick,
             pick.PICKED_QTY.GetValueOrDefault(), null, false, unitOfWork.ExecuteSql);
        }

        /// <summary>
        /// Changes the detail in memory only. For example, picks of 3 and 2 move 5 from
        /// ALLOCATED_QTY to PICKED_QTY.
        /// </summary>
        private void UpdateBomDetail(assembly_bom_detail detail, List<assembly_pick_detail> picks)
        {
            var pickQty = picks.Sum(n => n.PICKED_QTY.Value);
            detail.ALLOCATED_QTY -= pickQty;
            detail.PICKED_QTY += pickQty;
        }

        /// <summary>
        /// Returns true while the step is unfinished; a line is done once PICKED_QTY +
        /// ASSEMBLED_QTY reaches ASSEMBLY_BOM_QTY. For example, BOM 10 with picked 6 and assembled
        /// 2 gives 8 &lt; 10, so the result is true. The order's other lines are checked only when
        /// this run covered fewer lines than the order has.
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            if (ProcessBomDetails.Any(n => (n.PICKED_QTY + n.ASSEMBLED_QTY) < n.ASSEMBLY_BOM_QTY))
            {
                return true;
            }

            if (AllBomDetails.Count > ProcessBomDetails.Count)
            {
                if (AllBomDetails.Any(n => (n.PICKED_QTY + n.ASSEMBLED_QTY) < n.ASSEMBLY_BOM_QTY))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Empty: picking changes no order-level fields in this class.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
        }

        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待拣货的数据"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// This is the row-level guard, run before a row is changed. A row that is already picked
        /// (ALLOCATED_QTY 0) stops the whole run.
        /// </summary>
        private void CheckHasAllocatedQty(assembly_bom_detail detail, assembly_pick_detail pick)
        {
            if (pick.ALLOCATED_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]没有分配量"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID, C.R("ASSEMBLY_PICK_ID"), pick.ASSEMBLY_PICK_ID));
            }
        }

        /// <summary>
        /// Picks are grouped by LINE_ID, and only lines for which GetBomDetails returns a detail
        /// are kept. Picks of any other line are not processed.
        /// </summary>
        public void SetProcessData(List<assembly_pick_detail> picks)
        {
            var groups = picks.GroupBy(n => n.LINE_ID.Value).ToDictionary(n => n.Key, n => n.ToList());
            var lineIds = groups.Keys.ToList();
            var details = relatedData.GetBomDetails(lineIds, false);
            processData = details.ToDictionary(n => n, n => groups[n.LINE_ID]);
        }
    }
}
