/*
 * Factory for inbound and outbound flow processors, each chosen by step number.
 */
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor
{
    public interface IProcessorFactory
    {
        IInboundFlowProcessor CreateInboundFlow(int step);

        IOutboundFlowProcessor CreateOutboundFlow(int step);
    }
}
