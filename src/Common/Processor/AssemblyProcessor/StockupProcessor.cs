/*
 * Runs the stock-up step of an assembly order and also builds pick rows for existing stock-up
 * rows. SetProcessData chooses the BOM details, and SetProvides can supply inventory and quantity
 * sources. For each detail, DoProcess configures the stock-up factory from those sources and lets
 * it work out the quantity to distribute. It checks that quantity against what the line still
 * needs, then inserts the generated stock-up rows and adds their quantity to the detail.
 * UpdateOrderInfo then sets the order's stock-up status from whether any line is still short.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.Service.VAS.OrderStockupProcessor;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public class StockupProcessor : AssemblyExecuteFlowAbstratorProcessor, IAssemblyStockupDataProvide
    {
        /// <summary>
        /// Created lazily, so the no-data check raises its business error instead of failing when
        /// SetProcessData was never called.
        /// </summary>
        private List<assembly_bom_detail> processData;
        private IAssemblyStockupProcessorFactory assemblyStockupProcessorFactory;
        private IAssemblyStockupDataProvides provides;

        public StockupProcessor(IWmsWorkContext unity, IAssemblyStockupProcessorFactory assemblyStockupProcessorFactory) : base(unity)
        {
            this.assemblyStockupProcessorFactory = assemblyStockupProcessorFactory;
        }

        private List<assembly_bom_detail> ProcessData
        {
            get
            {
                if (processData == null)
                {
                    processData = new List<assembly_bom_detail>();
                }
                return processData;
            }
        }

        protected override List<assembly_bom_detail> ProcessBomDetails => ProcessData;

        /// <summary>
        /// The pick rows of stock-up lines: per line, what is still to pick (STOCKUP_QTY - PICKED_QTY) from the owner's stock of its
        /// SKU at its location, spread over the stock rows as the manual stock-up confirm spreads it
        /// (DefaultStockupManualGenerateShippingAllocateDetailProcess.ToSPD), in its pack, for its component line (built by the
        /// assembly allocation data builder).
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> GeneratePickDetail(List<production_stockup_detail> stockups)
        {
            var builder = unity.Resolve<DataBuilder.IAssemblyAllocateDataBuilder>();
            var picks = new List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO>();
            foreach (var stockup in stockups)
            {
                // Each stock-up row is matched to its BOM detail by ORDER_LINE_ID. Rows with no
                // detail, or with nothing left to pick, are skipped; for example, STOCKUP_QTY 10
                // with PICKED_QTY 4 leaves 6.
                var detail = relatedData.GetBomDetails(new List<decimal> { stockup.ORDER_LINE_ID }).FirstOrDefault();
                var qty = stockup.STOCKUP_QTY - stockup.PICKED_QTY;
                if (detail == null || qty <= 0)
                {
                    continue;
                }
                var provide = unity.Resolve<SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide>();
                // Falls back to OWNER_ID when SKU_OWNER_ID is null or empty.
                provide.Init(string.IsNullOrEmpty(stockup.SKU_OWNER_ID) ? stockup.OWNER_ID : stockup.SKU_OWNER_ID);
                provide.SetCondition(new SCM.WMS7.DTO.Api.InvKey { LOC = stockup.LOC });
                var invs = new Dictionary<vinventory, decimal>();
                foreach (var inv in provide.GetInvs(new List<string> { stockup.SKU_ID }))
                {
                    // Fills greedily, in the order GetInvs returns the rows. For example, 6 needed
                    // over rows with 4 and 5 available takes 4, then 2. Rows with nothing
                    // available are skipped, and if stock runs short the picks cover less than the
                    // quantity.
                    var useableQty = System.Math.Min(qty, inv.AVAILABLE_QTY ?? 0);
                    if (useableQty <= 0)
                    {
                        continue;
                    }
                    invs.Add(inv, useableQty);
                    qty -= useableQty;
                    if (qty <= 0)
                    {
                        break;
                    }
                }
                var pack = new SCM.WMS7.DTO.Other.PackDetailKey { PACK_ID = stockup.PACK_ID, PACK_QTY = stockup.PACK_QTY, UOM_ID = stockup.UOM_ID, EA_UOM_ID = stockup.EA_UOM_ID };
                // A row that found no stock still reaches the builder, with an empty dictionary.
                picks.AddRange(builder.Builder(detail, invs, pack, stockup));
            }
            return picks;
        }

        public override int Step => AssemblyOrderStep.Stockup;

        /// <summary>
        /// Each detail is checked against its totals as they stand before its own stock-up is
        /// added, and the rows are inserted before those totals are raised.
        /// </summary>
        protected override void DoProcess()
        {
            CheckHasProcessData();
            var stockups = new List<production_stockup_detail>();
            foreach (var item in ProcessData)
            {
                var stockup = Stockup(item);
                unitOfWork.Insert(stockup);
                UpdateBomDetail(item, stockup);
                stockups.AddRange(stockup);
            }

        }

        /// <summary>
        /// The sources are applied before Create and Generate so the factory works with this
        /// detail's stock and quantity. Without provides, no setter is called on the factory.
        /// </summary>
        private List<production_stockup_detail> Stockup(assembly_bom_detail detail)
        {
            CheckStockupCompleted(detail);
            if (provides?.InvDataProvide != null)
            {
                assemblyStockupProcessorFactory.SetAssignInv(provides.InvDataProvide.GetAssignInv(detail));
            }
            // When HasQty is false the factory is told to stock up all of the open quantity;
            // otherwise it uses the given amount.
            if (provides?.QtyDataProvide != null)
            {
                if (provides.QtyDataProvide.HasQty(detail))
                {
                    assemblyStockupProcessorFactory.SetStockupQty(provides.QtyDataProvide.GetQty(detail));
                }
                else
                {
                    assemblyStockupProcessorFactory.StockupAllQty();
                }
            }
            var orderStockupProcessor = assemblyStockupProcessorFactory.Create();
            var data = assemblyStockupProcessorFactory.Generate(detail);
            CheckStockupQty(detail, data);

            return orderStockupProcessor.Generate(data);
        }

        /// <summary>
        /// WAIT_DISTRIBUTE_QTY must be positive and no more than the open quantity ASSEMBLY_BOM_QTY
        /// - STOCKUP_QTY. For example, with BOM 10 and 7 already stocked, 4 fails and 3 passes. The
        /// message shows a negative open quantity as 0.
        /// </summary>
        private void CheckStockupQty(assembly_bom_detail detail, WaveOrderDistributeInfo data)
        {
            if (data.WAIT_DISTRIBUTE_QTY <= decimal.Zero)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货量必须大于0"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID));
            }
            if (data.WAIT_DISTRIBUTE_QTY > (detail.ASSEMBLY_BOM_QTY - detail.STOCKUP_QTY))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]备货量[{2}]大于可备货量[{3}]"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID, data.WAIT_DISTRIBUTE_QTY, ((detail.ASSEMBLY_BOM_QTY - detail.STOCKUP_QTY) < 0 ? (decimal?)0 : detail.ASSEMBLY_BOM_QTY - detail.STOCKUP_QTY)));
            }
        }

        private void UpdateBomDetail(assembly_bom_detail detail, List<production_stockup_detail> stockups)
        {
            detail.STOCKUP_QTY += stockups.Sum(n => n.STOCKUP_QTY);
            // For example, a running total of 10 against BOM 10 gives Stockup, and 7 against 10
            // gives PartStockup.
            detail.STOCKUP_STATUS_SC = detail.STOCKUP_QTY >= detail.ASSEMBLY_BOM_QTY ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
        }

        /// <summary>
        /// True while any processed line has STOCKUP_QTY below ASSEMBLY_BOM_QTY. When this run
        /// covered fewer lines than the order has, any short line of the order also makes it true.
        /// </summary>
        protected override bool IsStepInCompleted()
        {
            if (ProcessBomDetails.Any(n => n.STOCKUP_QTY < n.ASSEMBLY_BOM_QTY))
            {
                return true;
            }
            if (AllBomDetails.Count > ProcessBomDetails.Count)
            {
                if (AllBomDetails.Any(n => n.STOCKUP_QTY < n.ASSEMBLY_BOM_QTY))
                {
                    return true;
                }
            }
            return false;
        }

        protected override void UpdateOrderInfo()
        {
            // Reads the detail totals raised in DoProcess, so the order status reflects this run.
            Order.STOCKUP_STATUS_SC = IsStepInCompleted() ? OrderStockupStatus.PartStockup : OrderStockupStatus.Stockup;
        }

        private void CheckHasProcessData()
        {
            if (ProcessData.Count == 0)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]没有待备货的数据"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID));
            }
        }

        /// <summary>
        /// Rejects only a line already stocked beyond its BOM quantity. A line exactly at that
        /// quantity passes here but is then stopped by CheckStockupQty, since its open quantity is
        /// 0.
        /// </summary>
        private void CheckStockupCompleted(assembly_bom_detail detail)
        {
            if (detail.STOCKUP_QTY > detail.ASSEMBLY_BOM_QTY)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]{2}[{3}]{4}必须大于{5}"), C.R("ASSEMBLY_ID"), Order.ASSEMBLY_ID, C.R("LINE_ID"), detail.LINE_ID, C.R("ASSEMBLY_BOM_QTY"), C.R("STOCKUP_QTY")));
            }
        }


        /// <summary>
        /// Keeps the caller's list as is, so DoProcess updates the caller's detail objects.
        /// </summary>
        public void SetProcessData(List<assembly_bom_detail> bomDetails)
        {
            this.processData = bomDetails;
        }

        /// <summary>
        /// Optional; each source that is left null is simply not applied in Stockup.
        /// </summary>
        public void SetProvides(IAssemblyStockupDataProvides provides)
        {
            this.provides = provides;
        }


    }
}
