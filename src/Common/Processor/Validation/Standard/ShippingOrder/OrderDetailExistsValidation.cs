/*
 * Fails when a shipping order line cannot be found. Init registers the order id and then the line
 * id with the cached related data. Valid throws a BusinessException when GetDetails yields no
 * element, so any non-empty result passes.
 */
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common.Cache;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.Validation.Standard.ShippingOrder
{
    /// <summary>
    /// 单据明细是否存在
    /// </summary>
    public class OrderDetailExistsValidation : IShippingOrderDetailValidation
    {
        private CacheShippingOrderRelatedData shippingOrderRelatedData;

        public OrderDetailExistsValidation(CacheShippingOrderRelatedData shippingOrderRelatedData)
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
            if (shippingOrderRelatedData.GetDetails().FirstOrDefault() == null)
            {
                // The message takes both ids from the cache, since no detail row exists to read
                // them from.
                throw new BusinessException(string.Format(C.R("订单明细[{0},{1}]不存在或已删除"),
                    shippingOrderRelatedData.OrderId, shippingOrderRelatedData.LineId));
            }
        }
    }
}
