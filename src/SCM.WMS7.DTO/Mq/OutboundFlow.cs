using Quantum.Framework;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.CustomizedProcessor;
using ShippingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ShippingProcessor;
namespace SCM.WMS7.DTO.Mq
{
    /// <summary>
    /// The outbound flow of one shipping order: which processor runs each of its steps.
    /// </summary>
    public class OutboundFlow
    {
        private readonly IWmsWorkContext _unity;
        private readonly string _shippingOrderId;

        private OutboundFlow(IWmsWorkContext unity, string shippingOrderId)
        {
            _unity = unity;
            _shippingOrderId = shippingOrderId;
        }

        public static OutboundFlow Get(IWmsWorkContext unity, string shippingOrderId)
        {
            return new OutboundFlow(unity, shippingOrderId);
        }

        /// <summary>
        /// The shipping step's processor: the order's customized flow when one is set up for it, else the
        /// standard ShippingProcessor.
        /// </summary>
        public IOutboundFlowProcessor ShippingProc()
        {
            var customized = _unity.Resolve<ICustomizedProcessorFactory>()?.CreateOutboundFlow(_shippingOrderId);
            return customized ?? _unity.Resolve<ShippingProcessor>();
        }
    }
}
