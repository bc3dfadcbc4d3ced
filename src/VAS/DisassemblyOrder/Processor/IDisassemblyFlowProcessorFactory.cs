/*
 * Builds disassembly forward and cancel processors, each selected by an integer step number.
 */
namespace SCM.WMS7.Service.VAS.DisassemblyOrder.Processor
{
    public interface IDisassemblyFlowProcessorFactory
    {
        IDisassemblyFlowProcessor CreateProcess(int step);

        IDisassemblyCancelFlowProcessor CreateCancelProcess(int step);
    }
}
