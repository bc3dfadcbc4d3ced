/*
 * Stock-up processor for disassembly production: all behaviour comes from
 * OrderStockupProcessorBase, and this class only fixes the production type to Disassembly and
 * hands its context and caches to the base.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using System;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// 拆卸备货
    /// </summary>
    public class DisassemblyStockupProcessor : OrderStockupProcessorBase
    {
        /// <summary>
        /// Overrides the base's abstract type, so this processor always reports
        /// ProductionType.Disassembly.
        /// </summary>
        protected override ProductionType Type
        {
            get
            {
                return ProductionType.Disassembly;
            }
        }

        public DisassemblyStockupProcessor(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, CacheRuleInfo ruleInfo,CacheSysSetting sysSetting)
            : base(workContext, ownerInfo, ruleInfo, sysSetting)
        { 
        }
    }
}
