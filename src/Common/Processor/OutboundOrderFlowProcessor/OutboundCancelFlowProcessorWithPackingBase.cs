/*
 * Base for the review, weight and wave cancel processors. On construction it resolves
 * IShippingPackingRelatedData from the work context and exposes it to subclasses as read-only.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Outbound.OutboundFlowProcessor;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public abstract class OutboundCancelFlowProcessorWithPackingBase : OutboundCancelFlowProcessorBase
    {
        protected IShippingPackingRelatedData ShippingPackingRelatedData { get; private set; }

        protected OutboundCancelFlowProcessorWithPackingBase(Quantum.Framework.IWmsWorkContext unity) : base(unity)
        {
            ShippingPackingRelatedData = unity.Resolve<IShippingPackingRelatedData>();
        }
    }
}
