/*
 * Factory that gives either the forward or the cancel assembly flow processor for a step number.
 */
namespace SCM.WMS7.Service.Common.Processor.AssemblyProcessor
{
	public interface IAssemblyFlowProcessorFactory
	{
		IAssemblyFlowProcessor CreateProcess(int step);


		IAssemblyCancelFlowProcessor CreateCancelProcess(int step);
	}
}
