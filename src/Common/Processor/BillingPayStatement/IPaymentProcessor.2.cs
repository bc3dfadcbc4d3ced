/*
 * Exposes the work context and the billing pay statement order that a payment processor works
 * with.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingPayStatement
{
    public interface IPaymentProcessor
    {
        IWmsWorkContext WorkContext { get; }
        billing_pay_statement Order { get; }
    }
}
