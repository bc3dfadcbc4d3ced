using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
	/// <summary>
	/// 计费基础明细刷新接口
	/// </summary>
	public interface IBillingVoucherDetail<TOrder, TDetail>
	{
		/// <summary>
		/// 初始化
		/// </summary>
		void Init(string id, decimal lineId);

		/// <summary>
		/// 初始化
		/// </summary>
		void Init(TDetail detail);

		/// <summary>
		/// 计费单
		/// </summary>
		TOrder Order { get; }

		/// <summary>
		/// 计费单款细
		/// </summary>
		TDetail Detail { get; }

		/// <summary>
		/// 协议计费配置
		/// </summary>
		v_contract_rate_charge VContractRate { get; }

		/// <summary>
		/// 计费计算公式
		/// </summary>
		billing_rate_detail RateDetail { get; }
	}
}
