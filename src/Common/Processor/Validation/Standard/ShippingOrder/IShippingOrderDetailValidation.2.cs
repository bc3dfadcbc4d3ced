/*
 * Validation for one shipping order line, set up by order id and line id.
 */
using Quantum.Framework.EFEx.PolicyCheck;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    public interface IShippingOrderDetailValidation : IValidation
    {
        void Init(string shippingOrderId, decimal lineId);
    }
}
