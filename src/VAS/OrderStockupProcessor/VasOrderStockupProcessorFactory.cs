/*
 * Builds the quantity record and a configured stock-up processor for VAS order lines. Callers set
 * the options: assigned inventory, a fixed quantity or StockupAllQty, forced lot fields, and a lot
 * condition. They then call Generate for each vas_order_detail and Create for the processor; the
 * options persist on the factory for every later call. Create passes the forced lot fields to the
 * VasOrderStockupProcessor and chooses either the by-inventory strategy or the by-rule strategy,
 * and the by-rule strategy carries the lot condition.
 */
using Quantum.FrameWorkCore.AutofacManager;
using static SCM.WMS7.DTO.AutoMapper;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.Wave;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.WebUI.Manager.UserManager;
using SCM.WMS7.Service.Setting.SysSetting;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework;


namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    public class VasOrderStockupProcessorFactory : IVasOrderStockupProcessorFactory
    {
        private readonly IWmsWorkContext workContext;
        private List<string> forceLotFields;
        private CacheOwnerInfo ownerInfo;
        private LotAttributeDTO lotCondition;
        private IAssignInv assignInv;
        /// <summary>
        /// Null means prepare what remains open on the line.
        /// </summary>
        private decimal? stockupQty;

        public VasOrderStockupProcessorFactory(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo)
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

        public void SetForceLotFields(List<string> forceLotFields)
        {
            this.forceLotFields = forceLotFields;
        }

        public void StockupAllQty()
        {
            stockupQty = null;
        }

        public void SetLotCondition(LotAttributeDTO lotCondition)
        {
            this.lotCondition = lotCondition;
        }

        public WaveOrderDistributeInfo Generate(vas_order_detail detail)
        {
            WaveOrderDistributeInfo processData = new WaveOrderDistributeInfo();
            // LINE_ID is left out of the copy and set directly from the detail further down.
            processData.Extend(detail, typeof(WaveOrderDistributeInfo), typeof(vas_order_detail), ignores: new string[] { "LINE_ID" });
            processData.SHIPPING_ORDER_ID = detail.VAS_ORDER_ID;
            processData.SKU_OWNER_ID = !string.IsNullOrEmpty(processData.SKU_OWNER_ID) ? processData.SKU_OWNER_ID : detail.OWNER_ID;
            processData.PACK_ID = ownerInfo.GetSku(processData.SKU_OWNER_ID, detail.SKU_ID)?.PACK_ID;
            processData.ORDER_QTY = detail.VAS_QTY.GetValueOrDefault();
            processData.DISTRIBUTED_QTY = detail.STOCKUP_QTY.GetValueOrDefault();
            processData.LINE_ID = detail.LINE_ID;

            // Example: VAS_QTY 10 and STOCKUP_QTY 4 give 6 with no quantity set, or 8 after
            // SetStockupQty(8). A line stocked past its order (10 ordered, 12 stocked) would give
            // -2, which is clamped to 0.
            if (this.stockupQty != null)
            {
                processData.WAIT_DISTRIBUTE_QTY = this.stockupQty.Value;
            }
            else
            {
                processData.WAIT_DISTRIBUTE_QTY = processData.ORDER_QTY - processData.DISTRIBUTED_QTY;
            }

            if (processData.WAIT_DISTRIBUTE_QTY < 0)
            {
                processData.WAIT_DISTRIBUTE_QTY = 0;
            }

            return processData;
        }

        /// <summary>
        /// Assigned inventory (SetAssignInv) is prepared from exactly that inventory; otherwise the
        /// owner's allocation rule picks the inventory, within the lot condition (SetLotCondition).
        /// </summary>
        public IOrderStockupProcessor Create()
        {
            var processor = workContext.Resolve<VasOrderStockupProcessor>();
            // An unset list becomes an empty one, so the processor's field union always has a list
            // to merge.
            processor.SetForceLotFields(forceLotFields ?? new List<string>());
            if (assignInv != null)
            {
                var byInv = workContext.Resolve<Strategy.OrderStockupByInv>();
                byInv.SetAssignInv(assignInv);
                processor.SetStrategy(byInv);
            }
            else
            {
                var byRule = workContext.Resolve<Strategy.OrderStockupByRule>();
                byRule.SetLotCondition(lotCondition);
                processor.SetStrategy(byRule);
            }
            return processor;
        }
    }
}
