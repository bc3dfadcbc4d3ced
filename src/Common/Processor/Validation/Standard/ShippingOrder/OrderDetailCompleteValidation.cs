/*
 * Rejects work on one shipping order line whose status is Cancelled or Closed. Init registers the
 * order id and then the line id with the cached related data. Valid reads the details from that
 * cache and throws a BusinessException naming the order and line when the status matches.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    /// <summary>
    /// 单据明细是否完成
    /// </summary>
    public class OrderDetailCompleteValidation : IShippingOrderDetailValidation
    {
        private CacheShippingOrderRelatedData shippingOrderRelatedData;

        public OrderDetailCompleteValidation(CacheShippingOrderRelatedData shippingOrderRelatedData)
        {
            this.shippingOrderRelatedData = shippingOrderRelatedData;
        }

        public void Init(string shippingOrderId, decimal lineId)
        {
            shippingOrderRelatedData.Register(shippingOrderId);
            shippingOrderRelatedData.RegisterLines(lineId);
        }

        public void Valid(object data)
        {
            // Only the first detail the cache returns is checked; any further details are ignored.
            var detail = shippingOrderRelatedData.GetDetails().FirstOrDefault();
            if (detail.ORDER_STATUS_SC.IsIn(CommonStatus.Cancelled, CommonStatus.Closed))
            {
                throw new BusinessException(string.Format(C.R("订单明细[{0},{1}]已取消或关闭"),
                    detail.SHIPPING_ORDER_ID, detail.LINE_ID));
            }
        }
    }
}
