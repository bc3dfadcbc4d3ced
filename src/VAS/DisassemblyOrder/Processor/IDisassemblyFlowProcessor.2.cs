/*
 * Adds an integer Step to IFlowProcessor, matching the factory's step argument.
 */
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyFlowProcessor : IFlowProcessor
    {
        int Step { get; }
    }
}
