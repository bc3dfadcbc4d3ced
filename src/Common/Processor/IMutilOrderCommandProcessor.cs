namespace SCM.WMS7.Service.Common.Processor
{
	/// <summary>
	/// 基于单据（可以是多单）的命令处理流程接口
	/// </summary>
	public interface IMutilOrderCommandProcessor : ICommandProcessor
	{
		/// <summary>
		/// 初始化处理的单据
		/// </summary>
		void Init(string orderId);
	}
}
