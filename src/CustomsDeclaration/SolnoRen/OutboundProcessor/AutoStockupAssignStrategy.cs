using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen.OutboundProcessor
{
    /// <summary>
    /// Holds the order id and the injected services; only Init is shown, and it does nothing beyond
    /// storing the shipping order id.
    /// </summary>
    public class AutoStockupAssignStrategy : ICommandProcessor
    {
        private string shippingOrderId;
        private OutboundCommonMethod commonMethod;
        private CacheRuleInfo cacheRuleInfo;
        private IWorkContext workContext;

        public AutoStockupAssignStrategy(OutboundCommonMethod commonMethod, IWorkContext workContext, CacheRuleInfo cacheRuleInfo)
        {
            this.cacheRuleInfo = cacheRuleInfo;
            this.commonMethod = commonMethod;
            this.workContext = workContext;
        }

        /// <summary>
        /// Call before use so the processor knows which shipping order it serves.
        /// </summary>
        public void Init(string shippingOrderId)
        {
            this.shippingOrderId = shippingOrderId;
        }

        /// <summary>
        /// The stock-up pre-process step (ShippingOrderAppService.SetPreProcess runs it before a stockup): which
        /// strategy it assigns to the order's auto stockup is shown nowhere, and nothing in the tree uses this class.
        /// </summary>
        public void Exceute()
        {
            throw new System.NotSupportedException("AutoStockupAssignStrategy.Exceute is not in this tree.");
        }
    }
}
