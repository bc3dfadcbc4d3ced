/*
 * Validation for a shipping order, set up by its id.
 */
using Quantum.Framework.EFEx.PolicyCheck;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    public interface IShippingOrderValidation : IValidation
    {
        void Init(string shippingOrderId);
    }
}
