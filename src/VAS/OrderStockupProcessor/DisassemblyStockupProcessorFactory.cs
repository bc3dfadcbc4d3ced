/*
 * Builds the quantity record and a configured stock-up processor for disassembly orders. Callers
 * first set options (assigned inventory, a fixed quantity, or StockupAllQty). Generate then turns
 * a disassembly_order into a WaveOrderDistributeInfo, and Create returns a
 * DisassemblyStockupProcessor whose strategy depends on whether inventory was assigned. The
 * options stay on the factory and apply to every later Generate and Create call until they are
 * changed.
 */
using Quantum.FrameWorkCore.AutofacManager;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using static SCM.WMS7.DTO.AutoMapper;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Setting.SysSetting;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework;



namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public class DisassemblyStockupProcessorFactory : IDisassemblyStockupProcessorFactory
    {
        private readonly IWmsWorkContext workContext;

        /// <summary>
        /// Null unless SetAssignInv was called; Create reads it to choose the strategy.
        /// </summary>
        private IAssignInv assignInv;

        /// <summary>
        /// Null means prepare everything still open on the order; a value replaces that open
        /// quantity in Generate.
        /// </summary>
        private decimal? stockupQty;

        private CacheOwnerInfo ownerInfo;

        public DisassemblyStockupProcessorFactory(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo)
        {
            this.workContext = workContext;
            this.ownerInfo = ownerInfo;
        }

        public void SetAssignInv(IAssignInv assignInv)
        {
            this.assignInv = assignInv;
        }

        public void SetStockupQty(decimal stockupQty)
        {
            this.stockupQty = stockupQty;
        }

        /// <summary>
        /// Clears a quantity set by SetStockupQty, so later Generate calls go back to order
        /// quantity minus the quantity already stocked up.
        /// </summary>
        public void StockupAllQty()
        {
            stockupQty = null;
        }

        public WaveOrderDistributeInfo Generate(disassembly_order order)
        {
            WaveOrderDistributeInfo processData = new WaveOrderDistributeInfo();
            processData.Extend(order);
            processData.SHIPPING_ORDER_ID = order.DISASSEMBLY_ID;
            // Keeps a SKU owner already copied from the order and otherwise uses the order's
            // owner; PACK_ID is then looked up under that owner and is null when the SKU is not
            // found.
            processData.SKU_OWNER_ID = !string.IsNullOrEmpty(processData.SKU_OWNER_ID) ? processData.SKU_OWNER_ID : order.OWNER_ID;
            processData.PACK_ID = ownerInfo.GetSku(processData.SKU_OWNER_ID, order.SKU_ID)?.PACK_ID;
            processData.ORDER_QTY = order.DISASSEMBLY_QTY.GetValueOrDefault();
            processData.DISTRIBUTED_QTY = order.STOCKUP_QTY.GetValueOrDefault();

            // Example: with no quantity set, DISASSEMBLY_QTY 10 and STOCKUP_QTY 4 give 6; after
            // SetStockupQty(8) it is 8, whatever is open.
            if (this.stockupQty != null)
            {
                processData.WAIT_DISTRIBUTE_QTY = this.stockupQty.Value;
            }
            else
            {
                processData.WAIT_DISTRIBUTE_QTY = processData.ORDER_QTY - processData.DISTRIBUTED_QTY;
            }

            // An order already stocked past its quantity (10 ordered, 12 stocked) would give -2,
            // so the value is clamped to 0.
            if (processData.WAIT_DISTRIBUTE_QTY < 0)
            {
                processData.WAIT_DISTRIBUTE_QTY = 0;
            }

            return processData;
        }

        /// <summary>
        /// Assigned inventory (SetAssignInv) is prepared from exactly that inventory; otherwise the
        /// owner's allocation rule picks the inventory.
        /// </summary>
        public IOrderStockupProcessor Create()
        {
            var processor = workContext.Resolve<DisassemblyStockupProcessor>();
            if (assignInv != null)
            {
                var byInv = workContext.Resolve<Strategy.OrderStockupByInv>();
                byInv.SetAssignInv(assignInv);
                processor.SetStrategy(byInv);
            }
            else
            {
                var byRule = workContext.Resolve<Strategy.OrderStockupByRule>();
                processor.SetStrategy(byRule);
            }
            return processor;
        }
    }
}
