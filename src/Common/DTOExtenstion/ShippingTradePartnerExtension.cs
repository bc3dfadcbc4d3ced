/*
 * Sets a trade partner object on each shipping order DTO. Extend maps every DTO to a
 * shipping_order to read its id and fetches the shipping_trade_partner rows for all those ids in
 * one query. It then maps the matching row into a new dtoType instance and stores it on the DTO's
 * property of that type.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;
using Quantum.FrameWorkCore.Logging;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 发运单Extension
    /// 被用于发运单数据扩充
    /// </summary>
    public class ShippingTradePartnerExtension : DTOExtensionAbstract<shipping_order>
    {
        public ShippingTradePartnerExtension(Type dtoType)
            : base(dtoType)
        {
        }

        /// <summary>
        /// extend
        /// </summary>
        public override void Extend<TShippingOrderDTO>(CrudRepositoryBase repo, List<TShippingOrderDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            //判断是否需要进行属性赋值
            PropertyInfo propertyInfo = typeof(TShippingOrderDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (propertyInfo == null)
            {
                return;
            }

            //讲相应的Dto的值转换为Entity
            Dictionary<shipping_order, TShippingOrderDTO> properties = new Dictionary<shipping_order, TShippingOrderDTO>();
            foreach (var obj in objs)
            {
                properties.Add(WmsAutoMapper.Mapper.Map<TShippingOrderDTO, shipping_order>(obj), obj);
            }

            var shippingOrderIds = properties.Keys.Select(n => n.SHIPPING_ORDER_ID).ToList();

            //根据发运单Ids查询所有相应的发运单往来单位
            List<shipping_trade_partner> details = repo.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));

            foreach (var prop in properties)
            {
                shipping_order shippingOrder = prop.Key;
                // Matching is by order id alone, so when an order has several partner rows the
                // first one in query order is used. Orders with no row are skipped and keep their
                // previous value.
                shipping_trade_partner detailUdf = details.FirstOrDefault(n => n.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID);
                if (detailUdf == null)
                {
                    continue;
                }

                object tDto = WmsAutoMapper.Mapper.Map<shipping_trade_partner, object>(detailUdf, Activator.CreateInstance(dtoType));
                propertyInfo.SetValue(prop.Value, tDto);
            }
        }
    }
}
