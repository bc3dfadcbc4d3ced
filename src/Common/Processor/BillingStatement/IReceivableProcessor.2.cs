/*
 * Exposes the work context and the billing receivable statement order for receivable processing.
 */
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.Processor.BillingStatement
{
    public interface IReceivableProcessor
    {
        IWmsWorkContext WorkContext { get; }
        billing_rec_statement Order { get; }
    }
}
