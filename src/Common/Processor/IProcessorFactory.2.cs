/*
 * Creates inbound or outbound flow processors for a step number.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    public interface IProcessorFactory
    {
        IInboundFlowProcessor CreateInboundFlow(int step);

        IOutboundFlowProcessor CreateOutboundFlow(int step);
    }
}
