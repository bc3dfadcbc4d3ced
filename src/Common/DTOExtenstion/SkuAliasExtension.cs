/*
 * Fills an alias property on each SKU DTO in a list by reading each item's SKU_ID and OWNER_ID
 * through cached reflection, loading the matching sku_alias rows in one repository query, and
 * mapping each matched row into a new instance of the configured DTO type. The IDs are first
 * gathered into a dictionary of dynamic holders, which feeds both the query filters and the later
 * pairing step.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// Sku相关的拓展内容
    /// </summary>
    public class SkuAliasExtension : DTOExtensionAbstract<sku>
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dtoType"></param>
        public SkuAliasExtension(Type dtoType) : base(dtoType)
        {
        }
        /// <summary>
        /// 重写拓展方法
        /// </summary>
        /// <typeparam name="TSkuDTO"></typeparam>
        /// <param name="objs"></param>
        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            // Only the first property whose type is exactly the configured DTO type receives the
            // alias, and a list type with no such property is left untouched.
            var aliasProperty = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (aliasProperty == null)
            {
                return;
            }
            // The dictionary is keyed by the DTO itself, so passing the same object twice makes
            // Add throw.
            Dictionary<TSkuDTO, dynamic> details = new Dictionary<TSkuDTO, dynamic>();
            var skuPinfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_ID");
            var ownerPInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "OWNER_ID");
            foreach (var skuDTO in objs)
            {
                dynamic detail = new ExpandoObject();
                if (skuPinfo != null)
                {
                    var skuId = skuPinfo.GetValue(skuDTO);
                    AddDynamicField(detail, "SKU_ID", System.Convert.ToString(skuId));
                }
                if (ownerPInfo != null)
                {
                    var ownerId = ownerPInfo.GetValue(skuDTO);
                    AddDynamicField(detail, "OWNER_ID", System.Convert.ToString(ownerId));
                }
                details.Add(skuDTO, detail);
            }
            //获取sku和ownder筛选
            List<string> skuIds = new List<string>();
            List<string> ownerIds = new List<string>();
            details.Values.ToList().ForEach(f =>
            {
                skuIds.Add(f.SKU_ID);
                ownerIds.Add(f.OWNER_ID);
            });
            // Owners and SKUs are filtered as separate lists, so rows whose pair matches no item
            // can come back; items (A,1) and (B,2) can also pull (A,2).
            List<sku_alias> aliasList = repo.GetByQuery<sku_alias>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
            //赋值
            foreach (var detail in details)
            {
                // Matching on both fields drops those cross pairs, and the first row found wins.
                var aliasDTO = aliasList.FirstOrDefault(n => n.OWNER_ID == detail.Value.OWNER_ID && n.SKU_ID == detail.Value.SKU_ID);
                if (aliasDTO != null)
                {
                    // Each item gets its own new mapped object, and unmatched items keep their
                    // prior value.
                    aliasProperty.SetValue(detail.Key, WmsAutoMapper.Mapper.Map(aliasDTO, Activator.CreateInstance(dtoType)));
                }
            }
        }
    }
}
