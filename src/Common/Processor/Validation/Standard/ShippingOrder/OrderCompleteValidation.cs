/*
 * Rejects work on a shipping order whose header status is Cancelled or Closed. Init registers the
 * order id with the cached related data. Valid loads the header from that cache and throws a
 * BusinessException naming the order when the status matches.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    /// <summary>
    /// 单据头是否完成
    /// </summary>
    public class OrderCompleteValidation : IShippingOrderValidation
    {
        private CacheShippingOrderRelatedData shippingOrderRelatedData;

        public OrderCompleteValidation(CacheShippingOrderRelatedData shippingOrderRelatedData)
        {
            this.shippingOrderRelatedData = shippingOrderRelatedData;
        }

        public void Init(string shippingOrderId)
        {
            shippingOrderRelatedData.Register(shippingOrderId);
        }

        public void Valid(object data)
        {
            var order = shippingOrderRelatedData.GetOrder();
            // IsIn matches either of the two statuses; every other status value passes without
            // error.
            if (order.ORDER_STATUS_SC.IsIn(CommonStatus.Cancelled, CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]已取消或关闭"),
                   C.R("SHIPPING_ORDER_ID"), order.SHIPPING_ORDER_ID));
            }
        }
    }
}
