namespace SCM.WMS7.Service.Common.Processor
{
	/// <summary>
	/// 业务流程处理接口
	/// </summary>
	public interface IFlowProcessor : IProcessor
	{
		/// <summary>
		/// 是否自动执行下一步
		/// </summary>
		bool IsAutoExceuteNext { get; }

	}
}
