/*
 * Builds the shipping order detail DTO used for constraint matching from any object that exposes
 * LINE_ID, reading its properties by reflection. The shared related-data cache is registered with
 * the object's SHIPPING_ORDER_ID only while it is not yet registered. The DTO is then built for
 * the line from that cache.
 */
namespace SCM.WMS7.Service.Common.ConstraintMatch
{
    using Invetory;
    using SCM.WMS7.DTO.Edit;
    using SCM.WMS7.Model.Models;
    using System;
    using System.Reflection;
    using SCM.WMS7.Service.Common.Cache;

    /// <summary>
    /// Works through reflection because the object handed in can be any type.
    /// </summary>
    public class ShippingOrderDetailConstraintMatch : ConstraintMatchBase<ShippingOrderDetailEditDTO>
    {
        /// <summary>
        /// 相关信息
        /// </summary>
        private CacheShippingOrderRelatedData relatedData;

        /// <summary>
        /// Initializes a new instance of the <see cref="ShippingOrderDetailConstraintMatch"/> class.
        /// </summary>
        /// <param name="relatedData">相关数据</param>
        public ShippingOrderDetailConstraintMatch(CacheShippingOrderRelatedData relatedData)
        {
            this.relatedData = relatedData;
        }

        /// <summary>
        /// 构造DTO
        /// </summary>
        /// <typeparam name="T"><see cref="T"/> 对象</typeparam>
        /// <param name="data"><see cref="T"/> 对象</param>
        /// <returns><see cref="T"/> 订单DTO</returns>
        protected override ShippingOrderDetailEditDTO BuildDTO<T>(T data)
        {
            // Lookup is by property name on the runtime type. If the type has no LINE_ID, no DTO
            // is built.
            var lineId = data.GetType().GetProperty(nameof(IShippingOrderDetailRelation.LINE_ID));
            if (lineId == null)
            {
                return null;
            }

            // Once registered, later objects' SHIPPING_ORDER_ID is not read, so each object passed
            // in is resolved against the first registered order.
            if (!this.relatedData.IsRegistered)
            {
                var shippingOrderId = data.GetType().GetProperty(nameof(IShippingOrderRelation.SHIPPING_ORDER_ID));
                if (shippingOrderId == null)
                {
                    return null;
                }

                this.relatedData.Register(Convert.ToString(shippingOrderId.GetValue(data)));
            }

            // A null LINE_ID value converts to 0.
            var onlyLineId = Convert.ToDecimal(lineId.GetValue(data));

            return this.relatedData.BuildOrderDetailDTO(onlyLineId);
        }
    }
}
