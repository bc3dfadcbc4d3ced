/*
 * Creates either the forward processor or the cancel processor for a disassembly step number.
 */
namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyFlowProcessorFactory
    {
        IDisassemblyFlowProcessor CreateProcess(int step);
        IDisassemblyCancelFlowProcessor CreateCancelProcess(int step);
    }
}
