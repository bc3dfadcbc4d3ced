/*
 * Declares one calculation that produces a payment_mode from PaymentModeParameters.
 */
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Billing
{
    public interface ICalcPaymentMode
    {
        payment_mode Calc(PaymentModeParameters parameters);
    }
}
