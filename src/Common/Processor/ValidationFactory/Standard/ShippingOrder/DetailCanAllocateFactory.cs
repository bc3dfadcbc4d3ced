/*
 * Builds a composite validation for allocating one shipping order line. It combines order
 * existence, order completion, line existence and line completion checks, all over the same cached
 * order data. Callers set the order ID and line ID through the chainable setters before Build,
 * because Build reads them when it initialises each check.
 */
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Processor.ValidationFactory.Standard.ShippingOrder
{
    /// <summary>
    /// 出货单详情明细可分配标准验证器工厂
    /// </summary>
    public class DetailCanAllocateFactory : IValidationFactory
    {
        private IWmsWorkContext unity;
        private string orderId;//出库单号
        /// <summary>
        /// Stays 0 unless SetLineId is called, and Build passes whatever value it holds on
        /// unchanged.
        /// </summary>
        private decimal lineId;//明细行编号

        public DetailCanAllocateFactory(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// 设置订单号
        /// </summary>
        public DetailCanAllocateFactory SetOrderId(string orderId)
        {
            this.orderId = orderId;
            return this;
        }
        /// <summary>
        /// 设置明细行号
        /// </summary>
        public DetailCanAllocateFactory SetLineId(decimal lineId)
        {
            this.lineId = lineId;
            return this;
        }

        /// <summary>
        /// The order and the line must exist and be neither cancelled nor closed.
        /// </summary>
        public virtual IValidation Build()
        {
            // One cache object is resolved per Build call and shared by all four checks.
            var relatedData = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheShippingOrderRelatedData>();
            var orderExists = new Validation.Standard.ShippingOrder.OrderExistsValidation(relatedData);
            orderExists.Init(orderId);
            var orderComplete = new Validation.Standard.ShippingOrder.OrderCompleteValidation(relatedData);
            orderComplete.Init(orderId);
            var detailExists = new Validation.Standard.ShippingOrder.OrderDetailExistsValidation(relatedData);
            detailExists.Init(orderId, lineId);
            var detailComplete = new Validation.Standard.ShippingOrder.OrderDetailCompleteValidation(relatedData);
            detailComplete.Init(orderId, lineId);
            // The order-level checks are added first, followed by the line-level ones.
            var validation = new Validation.CompositeValidation();
            validation.Add(orderExists);
            validation.Add(orderComplete);
            validation.Add(detailExists);
            validation.Add(detailComplete);
            return validation;
        }

    }
}
