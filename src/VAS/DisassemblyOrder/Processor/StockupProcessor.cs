/*
 * Runs the stock-up step of a disassembly order and also builds pick rows from stock-up lines.
 * Process (from the base flow) calls DoProcess. DoProcess configures the stock-up processor
 * factory from the optional provides, has it generate stock-up lines for the order, inserts them,
 * and adds their quantity to the order's STOCKUP_QTY. UpdateOrderInfo then sets full or partial
 * stock-up status. GeneratePickDetail is separate: it reads stock for each line and hands the
 * chosen stock to the disassembly allocation data builder.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using SCM.WMS7.Service.VAS.OrderStockupProcessor;
using System;
using System.Collections.Generic;
using System.Linq;
using C = Quantum.FrameWorkCore.WebUI.C;
using E = Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    /// <summary>
    /// 备货处理器
    /// </summary>
    public class StockupProcessor : DisassemblyExecuteFlowAbstratorProcessor, IDisassemblyStockupDataProvide
    {
        #region 内部状态
        /// <summary>
        /// 拆卸单备货工厂
        /// </summary>
        private IDisassemblyStockupProcessorFactory assemblyStockupProcessorFactory;

        /// <summary>
        /// These are optional inputs set by SetProvides; when they are null, Stockup skips
        /// configuring the factory.
        /// </summary>
        private IDisassemblyStockupDataProvides provides;
        #endregion

        #region ctor
        public StockupProcessor(IWmsWorkContext unity, IDisassemblyStockupProcessorFactory assemblyStockupProcessorFactory) : base(unity)
        {
            this.assemblyStockupProcessorFactory = assemblyStockupProcessorFactory;
        }
        #endregion

        /// <summary>
        /// 步骤
        /// </summary>
        public override int Step { get { return DisassemblyOrderStep.Stockup; } }

        #region 数据处理
        /// <summary>
        /// 处理
        /// </summary>
        protected override void DoProcess()
        {
            List<production_stockup_detail> stockups = Stockup();
            unitOfWork.Insert(stockups);
            // Adds the total STOCKUP_QTY of the new lines to the order; for example, 6 already
            // stocked plus new lines of 3 and 1 gives 10.
            UpdateStockupQty(stockups);
        }

        /// <summary>
        /// The pick rows of stock-up lines: per line, what is still to pick (STOCKUP_QTY - PICKED_QTY) from the owner's stock
        /// of its SKU at its location, spread over the stock rows as the manual stock-up confirm spreads it
        /// (DefaultStockupManualGenerateShippingAllocateDetailProcess.ToSPD), in its pack, for the order (built by the
        /// disassembly allocation data builder, as the manual confirm builds them).
        /// </summary>
        public List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> GeneratePickDetail(List<production_stockup_detail> stockups)
        {
            var builder = unity.Resolve<DataBuilder.IDisassemblyAllocateDataBuilder>();
            var picks = new List<SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO>();
            foreach (var stockup in stockups)
            {
                // Only the part not yet picked is needed, so a line that is fully picked or
                // over-picked is skipped.
                var qty = stockup.STOCKUP_QTY - stockup.PICKED_QTY;
                if (qty <= 0)
                {
                    continue;
                }
                var provide = unity.Resolve<SCM.WMS7.Service.Inv.AllocationInvProvide.IAllocationInvProvide>();
                // The owner is SKU_OWNER_ID unless that is null or empty, in which case it is
                // OWNER_ID; stock is limited to the line's location.
                provide.Init(string.IsNullOrEmpty(stockup.SKU_OWNER_ID) ? stockup.OWNER_ID : stockup.SKU_OWNER_ID);
                provide.SetCondition(new SCM.WMS7.DTO.Api.InvKey { LOC = stockup.LOC });
                var invs = new Dictionary<vinventory, decimal>();
                foreach (var inv in provide.GetInvs(new List<string> { stockup.SKU_ID }))
                {
                    // Takes from each stock row, in the order returned, until the need is met. For
                    // example, a need of 7 with available 5, 0 and 4 takes 5, skips the 0 row,
                    // takes 2 and stops. A null available counts as 0, and if stock runs short the
                    // rows found are used without error.
                    var useableQty = Math.Min(qty, inv.AVAILABLE_QTY ?? 0);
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
                // The pick rows use the stock-up line's pack and unit of measure.
                var pack = new SCM.WMS7.DTO.Other.PackDetailKey { PACK_ID = stockup.PACK_ID, PACK_QTY = stockup.PACK_QTY, UOM_ID = stockup.UOM_ID, EA_UOM_ID = stockup.EA_UOM_ID };
                picks.AddRange(builder.Builder(Order, invs, pack, stockup));
            }
            return picks;
        }

        /// <summary>
        /// 备货
        /// </summary>
        /// <returns></returns>
        private List<production_stockup_detail> Stockup()
        {
            // Refuses to run when the order's STOCKUP_QTY already exceeds DISASSEMBLY_QTY.
            CheckStockupCompleted();
            // The provider settings are given to the factory before Create and Generate are
            // called. An explicit quantity is used when present; otherwise the factory is told to
            // stock up everything.
            if(provides?.InvDataProvide != null)
            {
                assemblyStockupProcessorFactory.SetAssignInv(provides.InvDataProvide.GetAssignInv());
            }
            if (provides?.QtyDataProvide != null)
            {
                if (provides.QtyDataProvide.HasQty)
                {
                    assemblyStockupProcessorFactory.SetStockupQty(provides.QtyDataProvide.GetQty());
                }
                else
                {
                    assemblyStockupProcessorFactory.StockupAllQty();
                }
            }
            var processor = assemblyStockupProcessorFactory.Create();
            var data = assemblyStockupProcessorFactory.Generate(Order);
            // The distribute info is checked against the open quantity before the processor turns
            // it into lines.
            CheckStockupQty(data);
            return processor.Generate(data);
        }

        /// <summary>
        /// 检查备货量
        /// </summary>
        /// <param name="data"></param>
        private void CheckStockupQty(SCM.WMS7.Service.Outbound.Wave.WaveOrderDistributeInfo data)
        {
            if(data.WAIT_DISTRIBUTE_QTY <= 0)
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]备货量必须大于0"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID));
            }
            // The open quantity is DISASSEMBLY_QTY minus STOCKUP_QTY. An order of 10 with 6
            // stocked allows at most 4, so a request of 5 is rejected. The message shows the open
            // quantity, never below 0.
            if (data.WAIT_DISTRIBUTE_QTY > (Order.DISASSEMBLY_QTY - Order.STOCKUP_QTY))
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]备货量[{2}]大于可备货量[{3}]"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, data.WAIT_DISTRIBUTE_QTY, Math.Max(Order.DISASSEMBLY_QTY - Order.STOCKUP_QTY ?? 0, 0)));
            }
        }

        /// <summary>
        /// 更新备货量
        /// </summary>
        /// <param name="stockups"></param>
        private void UpdateStockupQty(List<production_stockup_detail> stockups)
        {
            Order.STOCKUP_QTY = Order.STOCKUP_QTY + stockups.Sum(n => n.STOCKUP_QTY);
        }

        /// <summary>
        /// 当前步骤是否完成
        /// </summary>
        /// <returns></returns>
        protected override bool IsStepInCompleted()
        {
            // Returns true while stock-up is still short of the order quantity (for example, 10
            // ordered and 6 stocked), and false once it reaches or passes that quantity.
            if (!(Order.DISASSEMBLY_QTY > Order.STOCKUP_QTY))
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
            // Full stock-up is set when the step check is false and partial otherwise: 10 ordered
            // and 10 stocked gives Stockup, while 6 stocked gives PartStockup.
            Order.STOCKUP_STATUS_SC = !IsStepInCompleted() ? OrderStockupStatus.Stockup : OrderStockupStatus.PartStockup;
        }

        /// <summary>
        /// 检查备货数据是否完成
        /// </summary>
        /// <returns></returns>
        private void CheckStockupCompleted()
        {
            if (Order.STOCKUP_QTY > Order.DISASSEMBLY_QTY)
            {
                throw new E.BusinessException(string.Format(C.R("{0}[{1}]{2}必须大于{3}"), C.R("DISASSEMBLY_ID"), Order.DISASSEMBLY_ID, C.R("DISASSEMBLY_QTY"), C.R("STOCKUP_QTY")));
            }
        }
        /// <summary>
        /// 设置备货数据提供者
        /// </summary>
        /// <param name="provides"></param>
        public void SetProvides(IDisassemblyStockupDataProvides provides)
        {
            // Must be set before Process for the provided stock and quantity to be used.
            this.provides = provides;
        }
        #endregion
    }
}
