using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
	/// <summary>
	/// 应收流程处理器
	/// </summary>
	public interface IReceivableProcessor
	{
		/// <summary>
		/// 工作容器
		/// </summary>
		IWmsWorkContext WorkContext { get; }

		/// <summary>
		/// 计费单
		/// </summary>
		billing_rec_statement Order { get; }
	}
}
