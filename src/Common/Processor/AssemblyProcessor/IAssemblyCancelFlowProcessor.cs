/*
 * Cancel-side assembly flow step: a cancel processor tagged with its Step number.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyCancelFlowProcessor : ICancelProcessor
	{
		int Step { get; }
	}
}
