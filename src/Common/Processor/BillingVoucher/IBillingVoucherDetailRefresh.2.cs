/*
 * Refresh and two recalculate variants for billing voucher details; the summaries below say which
 * case each recalculation serves.
 */
namespace SCM.WMS7.Service.Common.Processor.BillingVoucher
{
    public interface IBillingVoucherDetailRefresh
    {
        void Refresh();

        /// <summary>
        /// 撤销后重新添加使用
        /// </summary>
        void Recalculate();

        /// <summary>
        /// 首次生成使用，主要是提高对数量的获取，可以从规则获取可以在流程中传递
        /// </summary>
        void Recalculate2();
    }
}
