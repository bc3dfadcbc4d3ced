/*
 * Fills a SKU user-defined-field property on each DTO in place. For every DTO, its SKU id and
 * owner id are gathered into a dynamic holder keyed by the DTO. The owner id comes from
 * SKU_OWNER_ID when the DTO has that property, otherwise from OWNER_ID. One sku_udf query loads
 * the candidate rows, and each DTO gets a new dtoType instance mapped from the row that matches
 * both of its ids.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// SKU UDF 扩展
    /// </summary>
    public class SkuUdfExtension : DTOExtensionAbstract<sku>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dtoType"></param>
        public SkuUdfExtension(Type dtoType)
            : base(dtoType)
        {

        }

        /// <summary>
        /// 实现抽象方法，对所有需要扩展的数据进行扩展
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="objs"></param>
        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            // The target is the first public property typed exactly as dtoType; without one, there
            // is nothing to fill and the method returns.
            var property = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (property == default(PropertyInfo))
            {
                return;
            }

            // Keyed by the DTO instance itself, so the same DTO appearing twice in objs makes
            // Dictionary.Add throw.
            var extenstions = new Dictionary<TSkuDTO, dynamic>();
            var skuIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_ID");

            var ownerIdProperty = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_OWNER_ID");
            PropertyInfo ownerIdProperty1 = null;
            // WMS6和WM7的方法不一样,这边不使用重载,兼容两者
            if (ownerIdProperty == null)
            {
                ownerIdProperty1 = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "OWNER_ID");
            }

            foreach (var one in objs)
            {
                // The expando carries SKU_ID and OWNER_ID as strings, which the collection and
                // matching steps below read back by member name.
                dynamic detail = new System.Dynamic.ExpandoObject();
                if (skuIdProperty != null)
                {
                    var skuId = skuIdProperty.GetValue(one);
                    AddDynamicField(detail, "SKU_ID", Convert.ToString(skuId));
                }

                if (ownerIdProperty != null)
                {
                    var ownerId = ownerIdProperty.GetValue(one);
                    AddDynamicField(detail, "OWNER_ID", Convert.ToString(ownerId));
                }
                else
                {
                    var ownerId = ownerIdProperty1.GetValue(one);
                    AddDynamicField(detail, "OWNER_ID", Convert.ToString(ownerId));
                }

                extenstions.Add(one, detail);
            }

            // These lists are not deduplicated; repeated values only lengthen the query's Contains
            // lists.
            List<string> skuIds = new List<string>(), ownerIds = new List<string>();
            // 从集合中提取数据
            extenstions.Values.ToList().ForEach(f =>
            {
                skuIds.Add(f.SKU_ID);
                ownerIds.Add(f.OWNER_ID);
            });

            // 查询数据
            var list = repo.GetByQuery<sku_udf>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
            // The query filters owners and SKUs independently, so it can return cross pairs. For
            // example, DTOs with (SKU A, owner o1) and (SKU B, owner o2) can also fetch row (B,
            // o1). Matching on both fields here selects only the exact pair for each DTO.
            foreach (var one in extenstions)
            {
                dynamic detail = one.Value;
                var detailInfo = list.FirstOrDefault(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID);
                // DTOs with no row for their owner and SKU keep their existing property value.
                if (detailInfo != null)
                {
                    property.SetValue(one.Key, WmsAutoMapper.Mapper.Map<sku_udf, object>(detailInfo, Activator.CreateInstance(dtoType)));
                }
            }
        }
    }
}
