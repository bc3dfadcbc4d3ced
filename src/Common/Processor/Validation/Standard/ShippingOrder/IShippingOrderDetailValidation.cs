/*
 * An IValidation for one shipping order line, which Init identifies by the order id string
 * together with a decimal line id.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Transfer;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    public interface IShippingOrderDetailValidation : IValidation
    {
        /// <summary>
        /// 初始化
        /// </summary>
        void Init(string shippingOrderId, decimal lineId);
    }
}
