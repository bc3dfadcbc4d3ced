/*
 * Creates customized inbound or outbound flow processors by id; one outbound overload takes an
 * order id with a QueryModel setting.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor.CustomizedProcessor
{
    public interface ICustomizedProcessorFactory
    {
        IInboundFlowProcessor CreateInboundFlow(string id);

        IOutboundFlowProcessor CreateOutboundFlow(string id);

        IOutboundFlowProcessor CreateOutboundFlow(string orderId, QueryModel setting);
    }
}
