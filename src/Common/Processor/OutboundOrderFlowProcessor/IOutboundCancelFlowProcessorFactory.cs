/*
 * Maps an integer step to an IOutboundCancelFlowProcessor, a type that also exposes an int Step.
 */
namespace SCM.WMS7.Service.Common.Processor.OutboundOrderFlowProcessor
{
    public interface IOutboundCancelFlowProcessorFactory
    {
        IOutboundCancelFlowProcessor Create(int step);
    }
}
