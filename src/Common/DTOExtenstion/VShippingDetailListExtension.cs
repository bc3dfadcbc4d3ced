/*
 * Fills a shipping detail view object onto each DTO, keyed by shipping order and line. Extend
 * reads the order and line ids from each DTO by reflection rather than through the mapper, and
 * keeps them in a v_shipping_detail_list per DTO. It queries the view once with both id lists,
 * then maps each exact order-and-line match into a new dtoType instance set on the DTO.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using System.Reflection;
using System.Linq;
using Quantum.FrameWorkCore.Logging;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 扩充发运单明细列表，例如物料行UDF扩充
    /// </summary>
    public class VShippingDetailListExtension : DTOExtensionAbstract<v_shipping_detail_list>
    {
        public VShippingDetailListExtension(Type dtoType)
            : base(dtoType)
        {
        }

        /// <summary>
        /// extend
        /// </summary>
        public override void Extend<TDto>(CrudRepositoryBase repo, List<TDto> objs)
        {
            if (objs == null)
            {
                return;
            }

            //判断是否需要进行属性赋值
            PropertyInfo propertyInfo = typeof(TDto).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (propertyInfo == null)
            {
                return;
            }

            //讲相应的Dto的值转换为Entity
            Dictionary<TDto, v_shipping_detail_list> properties = new Dictionary<TDto, v_shipping_detail_list>();
            PropertyInfo orderPorp = ReflectionTool.GetPropertyInfoFromCache(typeof(TDto), "SHIPPING_ORDER_ID"); //单号
            PropertyInfo linePorp = ReflectionTool.GetPropertyInfoFromCache(typeof(TDto), "LINE_ID"); //行号
            if (linePorp == null)
            {
                // Line ids are read from LINE_ID, or from ORDER_LINE_ID when the DTO type has no
                // LINE_ID property.
                linePorp = ReflectionTool.GetPropertyInfoFromCache(typeof(TDto), "ORDER_LINE_ID");
            }
            foreach (var obj in objs)
            {
                v_shipping_detail_list shippingCartonView = new v_shipping_detail_list();
                if (orderPorp != null)
                {
                    var orderVal = orderPorp.GetValue(obj);
                    shippingCartonView.SHIPPING_ORDER_ID = Convert.ToString(orderVal);
                }

                if (linePorp != null)
                {
                    object linedId = linePorp.GetValue(obj);
                    // A null line value converts to 0, which the filter below leaves out of the
                    // query; a value that is not numeric makes Convert.ToDecimal throw.
                    shippingCartonView.LINE_ID = Convert.ToDecimal(linedId);
                }

                properties.Add(obj, shippingCartonView);
            }

            //根据单号和行号，查询是否存在
            List<string> orderIds = new List<string>();
            List<decimal> lineIds = new List<decimal>();
            properties.Values.ToList().ForEach(f =>
            {
                // Order ids that are null or empty, and line ids of zero or less, are not sent to
                // the query.
                if (!string.IsNullOrEmpty(f.SHIPPING_ORDER_ID))
                {
                    orderIds.Add(f.SHIPPING_ORDER_ID);
                }

                if (f.LINE_ID > 0)
                {
                    lineIds.Add(f.LINE_ID);
                }
            });

            List<v_shipping_detail_list> dbExistView = repo.GetByQuery<v_shipping_detail_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)
                && lineIds.Contains(n.LINE_ID), isNoTracking: true);

            if (!dbExistView.Any()) return;

            foreach (var prop in properties)
            {
                v_shipping_detail_list detail = prop.Value;
                v_shipping_detail_list pickDetail = dbExistView
                    .FirstOrDefault(p => p.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && p.LINE_ID == detail.LINE_ID);
                if (pickDetail != null)
                {
                    object tDto = WmsAutoMapper.Mapper.Map<v_shipping_detail_list, object>(pickDetail, Activator.CreateInstance(dtoType));
                    propertyInfo.SetValue(prop.Key, tDto);
                }
            }
        }
    }
}
