/*
 * Creates assembly flow or cancel-flow processors for a given step number.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyFlowProcessorFactory
    {
        IAssemblyFlowProcessor CreateProcess(int step);
        IAssemblyCancelFlowProcessor CreateCancelProcess(int step);
    }
}
