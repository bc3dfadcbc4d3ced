/*
 * Attaches the list of shipping container details to each shipping container DTO. Extend maps each
 * DTO to a shipping_container to read its id, then loads all shipping_container_detail rows for
 * those ids in one query. For each DTO it builds a list of new dtoType objects mapped from that
 * container's rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.Logging;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 发运单详情Extension
    /// 被用于发运单详情数据扩充
    /// </summary>
    public class ShippingContainerDetailExtension : DTOExtensionAbstract<shipping_container>
    {
        public ShippingContainerDetailExtension(Type dtoType)
            : base(dtoType)
        {
        }

        /// <summary>
        /// extend
        /// </summary>
        public override void Extend<TShippingContainerDTO>(CrudRepositoryBase repo, List<TShippingContainerDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            //判断是否需要进行属性赋值
            PropertyInfo propertyInfo = typeof(TShippingContainerDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (propertyInfo == null)
            {
                return;
            }

            //讲相应的Dto的值转换为Entity
            Dictionary<shipping_container, TShippingContainerDTO> properties = new Dictionary<shipping_container, TShippingContainerDTO>();
            foreach (var obj in objs)
            {
                properties.Add(WmsAutoMapper.Mapper.Map<TShippingContainerDTO, shipping_container>(obj), obj);
            }

            var shippingContainerIds = properties.Keys.Select(n => n.SHIPPING_CONTAINER_ID).ToList();

            //根据装箱Ids查询所有明细
            List<shipping_container_detail> details = repo.GetByQuery<shipping_container_detail>(n => shippingContainerIds.Contains(n.SHIPPING_CONTAINER_ID));

            foreach (var prop in properties)
            {
                shipping_container order = prop.Key;
                // No DTO is skipped here: a container with no detail rows still gets a new empty
                // list, which replaces whatever the property held.
                List<shipping_container_detail> detail = details.Where(n => n.SHIPPING_CONTAINER_ID == order.SHIPPING_CONTAINER_ID).ToList();
                IList iListObj = CommonMethod.MakeList(dtoType);
                foreach (var det in detail)
                {
                    // Each item is a fresh dtoType instance, which needs a parameterless
                    // constructor, filled from one detail row by the mapper.
                    object resultObj = WmsAutoMapper.Mapper.Map<shipping_container_detail, object>(det, Activator.CreateInstance(dtoType));
                    iListObj.Add(resultObj);
                }
                propertyInfo.SetValue(prop.Value, iListObj);
            }
        }
    }
}
