/*
 * Supplies the assembly form of the manual stock-up allocation step. It declares the production
 * type as Assembly and builds pick rows from the stock-up line's BOM detail in the assembly
 * order's related data.
 */
using System;
using Quantum.Framework.ConvertValue;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.VAS;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor.GenerateProcess
{
    /// <summary>
    /// 拣配流程下一步流程下提交
    /// </summary>
    public class StockupManualGenerateShippingAllocateDetailProcess : DefaultStockupManualGenerateShippingAllocateDetailProcess
    {
        private Cache.IAssemblyOrderRelatedData relatedData;
        private Quantum.Framework.IWmsWorkContext wmsWorkContext;

        public StockupManualGenerateShippingAllocateDetailProcess(Cache.IAssemblyOrderRelatedData relatedData, Cache.CacheRuleInfo cacheRuleInfo, CacheOwnerInfo cacheOwnerInfo, Quantum.Framework.IWmsWorkContext wmsWorkContext) : base(cacheRuleInfo, cacheOwnerInfo, wmsWorkContext)
        {
            this.relatedData = relatedData;
            this.wmsWorkContext = wmsWorkContext;
        }

        protected override SCM.WMS7.DTO.Enum.ProductionType Type { get => SCM.WMS7.DTO.Enum.ProductionType.Assembly; }

        /// <summary>
        /// Pick rows of the stock taken, for the component line of the stock-up (the assembly allocation data builder; the
        /// disassembly form builds them for its order the same way).
        /// </summary>
        protected override System.Collections.Generic.List<ShippingPickDetailQueryDTO> Builder(System.Collections.Generic.Dictionary<vinventory, decimal> vins, PackDetailKey packDetail, production_stockup_detail stock)
        {
            // Looks up the BOM line by the stock-up line's ORDER_LINE_ID; with no match, detail is
            // null. The builder reads detail for each inventory entry, so a matching line is
            // required whenever vins is non-empty.
            var detail = System.Linq.Enumerable.FirstOrDefault(relatedData.GetBomDetails(new System.Collections.Generic.List<decimal> { stock.ORDER_LINE_ID }));
            // The builder is resolved from the container on each call, and the stock-up line is
            // passed on so every row gets its GUID.
            return wmsWorkContext.Resolve<DataBuilder.IAssemblyAllocateDataBuilder>().Builder(detail, vins, packDetail, stock);
        }
    }
}
