/*
 * Fails when the shipping order header cannot be found. Init registers the order id with the
 * cached related data. Valid reads the order back and throws a BusinessException with code
 * OT000001, naming that id, when GetOrder returns null. Its data parameter defaults to null, so it
 * can be called as Valid().
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    /// <summary>
    /// 单据头是否存在
    /// </summary>
    public class OrderExistsValidation : IShippingOrderValidation
    {
        private CacheShippingOrderRelatedData shippingOrderRelatedData;

        public OrderExistsValidation(CacheShippingOrderRelatedData shippingOrderRelatedData)
        {
            this.shippingOrderRelatedData = shippingOrderRelatedData;
        }

        public void Init(string shippingOrderId)
        {
            shippingOrderRelatedData.Register(shippingOrderId);
        }

        public void Valid(object data = null)
        {
            if (shippingOrderRelatedData.GetOrder() == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), 
                    C.R("SHIPPING_ORDER_ID"), shippingOrderRelatedData.OrderId),"OT000001");
            }
        }
    }
}
