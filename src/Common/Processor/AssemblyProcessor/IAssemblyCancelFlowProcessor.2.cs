/*
 * Assembly cancel processor that also reports the flow step it handles.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyCancelFlowProcessor : ICancelProcessor
    {
        int Step { get; }
    }
}
