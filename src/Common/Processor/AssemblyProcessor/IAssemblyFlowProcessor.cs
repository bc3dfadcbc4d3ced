/*
 * Forward assembly flow step: a flow processor that carries its Step number.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyFlowProcessor : IFlowProcessor
	{
		int Step { get; }
	}
}
