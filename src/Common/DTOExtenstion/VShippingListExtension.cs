/*
 * Puts a shipping list view row onto each DTO that carries a shipping order id. Extend reads
 * SHIPPING_ORDER_ID from each DTO by reflection and holds it in an ExpandoObject keyed by the DTO.
 * It queries v_shipping_list once for all those ids, then maps each matching row into a new
 * dtoType instance set on the DTO's dtoType-typed property.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Logging;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 发运列表Extension
    /// 被用于发运列表Extension数据扩充
    /// </summary>
    public class VShippingListExtension : DTOExtensionAbstract<v_shipping_list>
    {
        public VShippingListExtension(Type dtoType)
            : base(dtoType)
        {
        }

        /// <summary>
        /// extend
        /// </summary>
        public override void Extend<TShippingPickDetailDTO>(CrudRepositoryBase repo, List<TShippingPickDetailDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            //判断是否需要进行属性赋值
            PropertyInfo propertyInfo = typeof(TShippingPickDetailDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (propertyInfo == null)
            {
                return;
            }

            //讲相应的Dto的值转换为Entity
            Dictionary<TShippingPickDetailDTO, object> properties = new Dictionary<TShippingPickDetailDTO, object>();
            PropertyInfo orderPorp = ReflectionTool.GetPropertyInfoFromCache(typeof(TShippingPickDetailDTO), "SHIPPING_ORDER_ID"); //发运单号
            foreach (var obj in objs)
            {
                dynamic shipping = new ExpandoObject();
                if (orderPorp != null)
                {
                    var orderVal = orderPorp.GetValue(obj);
                    // The value is stored under the name SHIPPING_ORDER_ID because the later
                    // dynamic reads of f.SHIPPING_ORDER_ID and detail.SHIPPING_ORDER_ID resolve it
                    // by that name at run time.
                    AddDynamicField(shipping, "SHIPPING_ORDER_ID", Convert.ToString(orderVal));
                }

                properties.Add(obj, shipping);
            }

            //根据单号，查询是否存在
            List<string> orderIds = new List<string>();
            properties.Values.ToList().ForEach((dynamic f) =>
            {
                orderIds.Add(f.SHIPPING_ORDER_ID);
            });

            // An empty objs list leaves orderIds empty and returns here before any query runs.
            if (!orderIds.Any()) return;
            List<v_shipping_list> dbExistView = repo.GetByQuery<v_shipping_list>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), isNoTracking: true);

            foreach (var prop in properties)
            {
                dynamic detail = prop.Value;
                v_shipping_list pickDetail = dbExistView
                    .FirstOrDefault(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID);
                if (pickDetail != null)
                {
                    object tDto = WmsAutoMapper.Mapper.Map<v_shipping_list, object>(pickDetail, Activator.CreateInstance(dtoType));
                    propertyInfo.SetValue(prop.Key, tDto);
                }
            }
        }
    }
}
