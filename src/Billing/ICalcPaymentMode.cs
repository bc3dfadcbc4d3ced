/*
 * Calc returns one payment_mode for the given PaymentModeParameters.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Billing
{
    /// <summary>
    /// 计算结算方式
    /// </summary>
    public interface ICalcPaymentMode
    {
        payment_mode Calc(PaymentModeParameters parameters);
    }
}
