/*
 * Stock-up processor for assembly production: all behaviour comes from OrderStockupProcessorBase,
 * and this class only fixes the production type to Assembly and passes the work context and the
 * owner, rule and system-setting caches to the base.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.Framework;
using Quantum.FrameWorkCore.Extention;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using System;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.VAS.OrderStockupProcessor
{
    /// <summary>
    /// 组装备货
    /// </summary>
    public class AssemblyStockupProcessor : OrderStockupProcessorBase
    {

        /// <summary>
        /// Overrides the base class's abstract type, so this processor always reports
        /// ProductionType.Assembly.
        /// </summary>
        protected override ProductionType Type
        {
            get
            {
                return ProductionType.Assembly;
            }
        }

        public AssemblyStockupProcessor(IWmsWorkContext workContext, CacheOwnerInfo ownerInfo, CacheRuleInfo ruleInfo, CacheSysSetting sysSetting)
            : base(workContext, ownerInfo, ruleInfo, sysSetting)
        {
        }
    }
}
