using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public class OutboundCancelFlowProcessorFactory : IOutboundCancelFlowProcessorFactory
    {
        private IWmsWorkContext iocContainer;

        /// <summary>
        /// Keeps the container so processors can be resolved when they are needed.
        /// </summary>
        public OutboundCancelFlowProcessorFactory(IWmsWorkContext iocContainer)
        {
            this.iocContainer = iocContainer;
        }
    }
}
