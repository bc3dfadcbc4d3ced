namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
	/// <summary>
	/// 计费基础明细刷新接口
	/// </summary>
	public interface IBillingVoucherDetailRefresh
	{
		/// <summary>
		/// 刷新计费单数据
		/// </summary>
		void Refresh();

		/// <summary>
		/// 重新计算计费基础明细的金额
		/// </summary>
		void Recalculate();


		/// <summary>
		/// Second recalculation of detail amounts, kept beside Recalculate.
		/// </summary>
		void Recalculate2();
	}
}
