using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingPayStatement
{
	/// <summary>
	/// 应付流程处理器
	/// </summary>
	public interface IPaymentProcessor
	{
		/// <summary>
		/// 工作容器
		/// </summary>
		IWmsWorkContext WorkContext { get; }

		/// <summary>
		/// 计费单
		/// </summary>
		billing_pay_statement Order { get; }
	}
}
