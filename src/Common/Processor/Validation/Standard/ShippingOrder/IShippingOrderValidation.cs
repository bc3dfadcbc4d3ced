/*
 * An IValidation for a whole shipping order; Init takes only the order id and no line id.
 */
using SCM.WMS7.DTO.Other;
using Quantum.Framework;
using SCM.WMS7.Service.Common.Transfer;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    public interface IShippingOrderValidation : IValidation
    {
        /// <summary>
        /// 初始化方法
        /// </summary>
        void Init(string shippingOrderId);
    }
}
