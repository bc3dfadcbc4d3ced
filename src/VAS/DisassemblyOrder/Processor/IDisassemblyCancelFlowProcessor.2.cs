/*
 * Adds an integer Step to ICancelProcessor for disassembly cancel processors.
 */
using SCM.WMS7.Service.Common.Processor;

namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyCancelFlowProcessor : ICancelProcessor
    {
        int Step { get; }
    }
}
