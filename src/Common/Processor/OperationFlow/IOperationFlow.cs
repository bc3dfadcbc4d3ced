/*
 * Updates the integer process status of a named flow step under OperationFlowOptions, returning a
 * string.
 */
namespace SCM.WMS7.Service.Common.Processor.OperationFlow
{
	/// <summary>
	/// 生产出入流程处理器
	/// </summary>
	public interface IOperationFlow
	{
		void SetOptions(OperationFlowOptions options);

		string Update(string flow, string stepName, int processStatus);
	}
}
