/*
 * Assembly flow processor that exposes the step number it handles.
 */
using SCM.WMS7.Common.Tools;

namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
    public interface IAssemblyFlowProcessor : IFlowProcessor
    {
        int Step { get; }
    }
}
