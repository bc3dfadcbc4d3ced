namespace SCM.WMS7.Service.Common.Processor.BillingPayStatement
{
	/// <summary>
	/// 计费配置审核流程接口
	/// </summary>
	public interface IApprovedProcessor
	{
		/// <summary>
		/// 初始化数据
		/// </summary>
		/// <param name="needWorkUnit">是否设置状态</param>
		void SetData(string statementId, bool needWorkUnit = false);

		/// <summary>
		/// 驳回流程
		/// </summary>
		void Cancel();
	}
}
