namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    using Invetory;
    using SCM.WMS7.DTO.Edit;
    using Contract;
    using System;
    using System.Reflection;
    using SCM.WMS7.Service.Common.Cache;

    /// <summary>
    /// Builds the order DTO for constraint matching from any object exposing a SHIPPING_ORDER_ID
    /// property, found by reflection.
    /// </summary>
    public class ShippingOrderConstraintMatch : ConstraintMatchBase<ShippingOrderEditDTO>
    {
        /// <summary>
        /// 相关信息
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShippingOrderConstraintMatch"/> class.
        /// </summary>
        /// <param name="relatedData">相关数据</param>
        public ShippingOrderConstraintMatch(CacheShippingOrderRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 构造DTO
        /// </summary>
        /// <typeparam name="T"><see cref="T"/> 对象</typeparam>
        /// <param name="data"><see cref="T"/> 对象</param>
        /// <returns><see cref="T"/> 订单DTO</returns>
        protected override ShippingOrderEditDTO BuildDTO<T>(T data)
        {
            // The shared related data is registered once, from the first object seen; later
            // objects reuse that order even if their own id differs.
            if (!this.relatedData.IsRegistered)
            {
                var shippingOrderId = data.GetType().GetProperty(nameof(IShippingOrderRelation.SHIPPING_ORDER_ID));
                if (shippingOrderId == null)
                {
                    // Without the id property there is no order to load, so the DTO is null.
                    return null;
                }

                this.relatedData.Register(Convert.ToString(shippingOrderId.GetValue(data)));
            }

            return this.relatedData.BuildOrderDTO();
        }
    }
}
