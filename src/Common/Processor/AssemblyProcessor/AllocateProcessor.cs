/*
 * Allocates stock to an assembly order's BOM lines from pick rows sent by the allocation page.
 * SetProcessData groups those rows by order line and pairs each BOM detail with its rows.
 * DoProcess refuses to run with no pairs; otherwise, for each detail, it inserts one assembly pick
 * per row, books an Allocate inventory transaction for it, and then adds the picks' quantities to
 * the detail's ALLOCATED_QTY. Picks keeps the picks made by the last run. IsStepInCompleted
 * reports the step as still open while any BOM line's allocated, picked and assembled quantities
 * together fall short of its BOM quantity.
 */
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.ConvertValue;
using Quantum.Component;
using SCM.WMS7.Service.Common;
using SCM.RoleManage.DTO;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    /// <summary>
    /// 组装单分配明细处理类
    /// </summary>
    public class AllocateProcessor : AssemblyExecuteFlowAbstratorProcessor, IAssemblyAllocateDataProvide
    {
        public AllocateProcessor(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// BOM detail mapped to the page rows to allocate for it; stays null until SetProcessData
        /// assigns it or ProcessData is first read.
        /// </summary>
        private Dictionary<assembly_bom_detail, List<ShippingPickDetailQueryDTO>> processData;

        /// <summary>
        /// Creates an empty map on first read, so callers never see null; an empty map makes
        /// DoProcess throw through CheckHasProcessData.
        /// </summary>
        private Dictionary<assembly_bom_detail, List<ShippingPickDetailQueryDTO>> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    processData = new Dictionary<assembly_bom_detail, List<ShippingPickDetailQueryDTO>>();
                }
                return processData;
            }
        }

        /// <summary>
        /// Only the lines that received rows in SetProcessData count as processed in this run, not
        /// every line of the order.
        /// </summary>
        protected override List<assembly_bom_detail> ProcessBomDetails
        {
            get { return ProcessData.Keys.ToList(); }
        }

        public override int Step
        {
            get { return AssemblyOrderStep.Allocated; }
        }

        /// <summary>
        /// 逐行分配: 生成拣货明细并占用库存, 累加BOM明细的分配数量
        /// </summary>
        protected override void DoProcess()
        {
            CheckHasProcessData();
            // Replaced on each run, so it never carries picks over from an earlier call.
            Picks = new List<assembly_pick_detail>();
            foreach (var item in ProcessData)
            {
                var picks = Allocate(item.Key, item.Value);
                // Runs after Allocate, so the detail's quantity grows only once every row for that
                // line has been inserted and booked.
                UpdateBomDetail(item.Key, picks);
                Picks.AddRange(picks);
            }
        }

        /// <summary>The pick details the last run made.</summary>
        public List<assembly_pick_detail> Picks { get; private set; }

        /// <summary>
        /// 分配明细
        /// </summary>
        /// <returns></returns>
        private List<assembly_pick_detail> Allocate(assembly_bom_detail detail, List<ShippingPickDetailQueryDTO> dtos)
        {
            var picks = new List<assembly_pick_detail>();
            foreach (var item in dtos)
            {
                var pick = CreatePick(detail, item);
                UpdateInventory(pick);
                picks.Add(pick);
            }
            return picks;
        }

        private void UpdateInventory(assembly_pick_detail pick)
        {
            // Converts the assembly pick to the shipping pick shape, so the shared inventory
            // routine can book it under the "shipping_pick_detail" table name as an Allocate of
            // the pick's ALLOCATED_QTY.
            var shippingPickDetail = WmsAutoMapper.Mapper.Map<assembly_pick_detail, shipping_pick_detail>(pick);
            invTransRecord.ExecuteSpInventory(oldUnitOfWork, shippingPickDetail, "shipping_pick_detail", "N", InvOperationType.Allocate, pick.ALLOCATED_QTY.Value, null, false, unitOfWork.ExecuteSql);
        }

        private assembly_pick_detail CreatePick(assembly_bom_detail detail, ShippingPickDetailQueryDTO item)
        {
            // Checked before mapping or inserting, so a row with a quantity of zero or less stops
            // the run without creating a pick for that row.
            CheckHasAllocatedQty(detail, item);

            var pick = WmsAutoMapper.Mapper.Map<ShippingPickDetailQueryDTO, assembly_pick_detail>(item);

            // Each pick takes a fresh number from the "ASSEMBLY_PICK_DETAIL" sequence rather than
            // any id on the row.
            pick.ASSEMBLY_PICK_ID = GenerateId(item);
            // Warehouse, owners and the destination location are taken from the order header,
            // overriding whatever the mapper copied from the row; TO_LOC is the order's assembly
            // location.
            pick.ASSEMBLY_ID = Order.ASSEMBLY_ID;
            pick.WH_ID = Order.WH_ID;
            pick.TO_LOC = Order.ASSEMBLY_LOC;
            pick.OWNER_ID = Order.OWNER_ID;
            pick.SKU_OWNER_ID = Order.SKU_OWNER_ID;
            pick.LINE_ID = detail.LINE_ID;
            pick.ASSEMBLY_STATUS = AssemblyOrderStatus.New.ToString();
            pick.HANDOVER_STATUS_SC = 10;
            // Not a consumable's over-allocation, as the order's own allocation marks its picks (the assembly reads "N").
            pick.IS_CONSUMABLES_OVER_ALLOCATE = "N";
            // A new pick starts with nothing picked or assembled; only ALLOCATED_QTY carries a
            // quantity.
            pick.PICKED_QTY = 0;
            pick.ASSEMBLED_QTY = 0;
            pick.AutoFillModelData(unity, true, true);

            unitOfWork.Insert(pick);

            return pick;
        }

        private string GenerateId(ShippingPickDetailQueryDTO item)
        {
            return nextNumberGenService.GenNextNumStr("ASSEMBLY_PICK_DETAIL", null);
        }

        private void UpdateBomDetail(assembly_bom_detail detail, List<assembly_pick_detail> picks)
        {
            // Adds to the existing quantity rather than replacing it. For example, a detail
            // already at 4 that gets picks of 3 and 2 ends at 9.
            detail.ALLOCATED_QTY = detail.ALLOCATED_QTY + picks.Sum(n => n.ALLOCATED_QTY.Value);
        }

        protected override bool IsStepInCompleted()
        {
            // Example: BOM quantity 10 with 6 allocated, 2 picked and 0 assembled gives 8 < 10, so
            // the step is still open.
            if (ProcessBomDetails.Any(n => (n.ALLOCATED_QTY + n.PICKED_QTY + n.ASSEMBLED_QTY) < n.ASSEMBLY_BOM_QTY))
            {
                return true;
            }

            // The whole order is scanned only when it has more BOM lines than this run touched;
            // otherwise the first check has already covered every line.
            if (AllBomDetails.Count > ProcessBomDetails.Count)
            {
                if (AllBomDetails.Any(n => (n.ALLOCATED_QTY + n.PICKED_QTY + n.ASSEMBLED_QTY) < n.ASSEMBLY_BOM_QTY))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Allocation changes no further order fields in this hook.
        /// </summary>
        protected override void UpdateOrderInfo()
        {
        }

        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待分配的数据"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID));
            }
        }

        private void CheckHasAllocatedQty(assembly_bom_detail detail, ShippingPickDetailQueryDTO item)
        {
            if (item.ALLOCATED_QTY <= 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]分配量必须大于0"),
                            C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID,
                            C.R("LINE_ID"), detail.LINE_ID));
            }
        }

        /// <summary>
        /// 主要用作分配页面Load时,容器改变
        /// </summary>
        /// <param name="picks">界面传来的分配明细</param>
        public void SetProcessData(List<ShippingPickDetailQueryDTO> picks)
        {
            var groups = picks.GroupBy(n => n.ORDER_LINE_ID.GetValueOrDefault()).ToDictionary(n => n.Key, n => n.ToList());
            var lineIds = groups.Keys.ToList();
            var details = relatedData.GetBomDetails(lineIds);
            // Each fetched detail's LINE_ID must be one of the group keys, or the lookup throws.
            // The new map replaces any earlier one rather than merging with it.
            processData = details.ToDictionary(n => n, n => groups[n.LINE_ID]);
        }

        public class AssmblyProcessResult
        {
            public List<assembly_pick_detail> Picks { get; set; }
        }
    }
}
