/*
 * Builds the pieces for stocking up one assembly BOM line. The caller first tunes the factory with
 * SetAssignInv, SetStockupQty or StockupAllQty, then calls Create for a processor and Generate for
 * the distribution info. These settings live in fields of the factory and are not reset by Create
 * or Generate, so they stay in force for later calls on the same instance. Create attaches a
 * by-inventory strategy when inventory was assigned, else a by-rule strategy, and Generate turns
 * the BOM line into the quantity still to distribute.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Extention;
using AutoMapper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.Config;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// 分配处理工厂
    /// </summary>
    public class AssemblyStockupProcessorFactory : IAssemblyStockupProcessorFactory
    {

        private readonly IWmsWorkContext workContext;


        /// <summary>
        /// When non-null, Create gives the processor the by-inventory strategy; nothing in this
        /// class sets it back to null.
        /// </summary>
        private IAssignInv assignInv;

        /// <summary>
        /// Null means stock up everything still open on the line; a value fixes the quantity
        /// Generate hands out, whatever the line's open amount.
        /// </summary>
        private decimal? stockupQty;


        /// <summary>
        /// Used only to look up the SKU's pack in Generate.
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        public AssemblyStockupProcessorFactory(IWmsWorkContext workContext,CacheOwnerInfo ownerInfo)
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

        public void StockupAllQty()
        {
            // Back to null, so Generate again takes the line's open quantity.
            this.stockupQty = null;
        }

        public WaveOrderDistributeInfo Generate(assembly_bom_detail detail)
        {
            var info = new WaveOrderDistributeInfo();
            // Fields copied from the BOM line first; the assignments below then override selected
            // ones.
            info.Extend(detail, string.Empty);
            info.SHIPPING_ORDER_ID = detail.ASSEMBLY_ID;
            // Falls back to the line's OWNER_ID when no SKU owner came over from the BOM line.
            info.SKU_OWNER_ID = !string.IsNullOrEmpty(info.SKU_OWNER_ID) ? info.SKU_OWNER_ID : detail.OWNER_ID;
            // PACK_ID stays null when the owner cache has no such SKU.
            info.PACK_ID = ownerInfo.GetSku(info.SKU_OWNER_ID, detail.SKU_ID)?.PACK_ID;
            info.ORDER_QTY = detail.ASSEMBLY_BOM_QTY.GetValueOrDefault();
            info.DISTRIBUTED_QTY = detail.STOCKUP_QTY.GetValueOrDefault();

            // Example: ORDER_QTY 10 and DISTRIBUTED_QTY 4 give 6 when no quantity was set; after
            // SetStockupQty(3) the result is 3 regardless of the line.
            if (stockupQty == null)
            {
                info.WAIT_DISTRIBUTE_QTY = info.ORDER_QTY- info.DISTRIBUTED_QTY;
            }
            else 
            {
                info.WAIT_DISTRIBUTE_QTY = stockupQty.Value;
            }
            // Clamped so an over-stocked line (10 ordered, 12 distributed gives -2) or a negative
            // set quantity yields 0, never a negative amount.
            if (info.WAIT_DISTRIBUTE_QTY<0)
            {
                info.WAIT_DISTRIBUTE_QTY = 0;
            }
            return info;
        }

        /// <summary>
        /// Assigned inventory (SetAssignInv) is prepared from exactly that inventory; otherwise the
        /// owner's allocation rule picks the inventory.
        /// </summary>
        public IOrderStockupProcessor Create()
        {
            var processor = workContext.Resolve<AssemblyStockupProcessor>();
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
