/*
 * Builds disassembly pick rows for a manual stock-up confirm. The inherited flow chooses the stock
 * and quantities. This subclass marks the order type as disassembly and hands each chosen stock
 * set, together with the current order, to the disassembly allocation data builder.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.VAS.DisassemblyOrder.Processor;
using SCM.WMS7.Service.VAS.WorkOrderManagement.ManualStockupProcessor;
using System;
using IWmsWorkContext = Quantum.Framework.IWmsWorkContext;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.GenerateProcess
{
    /// <summary>
    /// 拆卸单手工备货生成拣货单流程处理器
    /// </summary>
    public class StockupManualGenerateShippingAllocateDetailProcess : DefaultStockupManualGenerateShippingAllocateDetailProcess
    {
        #region 内部状态
        /// <summary>
        /// 拆卸单相关信息
        /// </summary>
        private IDisassemblyOrderRelatedData relatedData;

        /// <summary>
        /// This context is kept alongside the base class's copy so the allocation data builder can
        /// be resolved on each Builder call.
        /// </summary>
        private IWmsWorkContext wmsWorkContext;
        #endregion

        #region ctory
        public StockupManualGenerateShippingAllocateDetailProcess(IDisassemblyOrderRelatedData relatedData, CacheRuleInfo cacheRuleInfo, CacheOwnerInfo cacheOwnerInfo, IWmsWorkContext wmsWorkContext) : base(cacheRuleInfo, cacheOwnerInfo, wmsWorkContext)
        {
            this.relatedData = relatedData;
            this.wmsWorkContext = wmsWorkContext;
        }

        /// <summary>
        /// 单据类型
        /// </summary>
        protected override ProductionType Type { get { return ProductionType.Disassembly; } }
        #endregion

        /// <summary>
        /// Pick rows of the disassembly order for the stock taken.
        /// </summary>
        protected override List<ShippingPickDetailQueryDTO> Builder(Dictionary<vinventory, decimal> vins, SCM.WMS7.DTO.Other.PackDetailKey packDetail, production_stockup_detail stock)
        {
            // vins maps each stock row to the quantity taken from it. The order is read from
            // relatedData, so a disassembly order must already be registered there.
            return wmsWorkContext.Resolve<DataBuilder.IDisassemblyAllocateDataBuilder>().Builder(relatedData.GetOrder(), vins, packDetail, stock);
        }
    }
}
