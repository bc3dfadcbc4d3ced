/*
 * Attaches sku_pack rows to each item in a list of SKU DTOs, changing the DTOs in place. Each DTO
 * is mapped to a sku to get its SKU_ID and owner. One query then fetches the packs for all
 * distinct SKU IDs. Packs matching both owner and SKU are mapped into new DtoType instances,
 * collected in a propType list and set on the DTO property whose type equals dtoType.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 货品的包装信息
    /// </summary>
    public class SkuPackExtension: DTOExtensionAbstract<sku>
    {
        public SkuPackExtension(Type dtoType):base(dtoType)
        { 
        }
        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
            {
                return ;
            }
            // Only the first property whose declared type is exactly dtoType gets filled; if there
            // is none, the DTOs are left unchanged.
            PropertyInfo propInfo = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (propInfo == null)
            {
                return;
            }
            Dictionary<sku, TSkuDTO> map = new Dictionary<sku, TSkuDTO>();

            // SKU_OWNER_ID is optional on the DTO; when present, it overrides the owner on the
            // mapped sku, so pack matching below uses the DTO's owner.
            PropertyInfo dtoOwnerIdPropInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO),"SKU_OWNER_ID");
            PropertyInfo owerIdPropInfo = null;
            if (dtoOwnerIdPropInfo != null)
            {
                owerIdPropInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(sku), "OWNER_ID");
            }

            foreach (var one in objs)
            {
                sku detail = WmsAutoMapper.Mapper.Map<TSkuDTO, sku>(one);
                if (dtoOwnerIdPropInfo != null)
                {
                    object val = dtoOwnerIdPropInfo.GetValue(one);
                    // A null or empty value keeps whatever OWNER_ID the mapper produced.
                    if (!string.IsNullOrEmpty(Convert.ToString(val)))
                    {
                        owerIdPropInfo.SetValue(detail, val);
                    }
                }
                map.Add(detail, one);
            }
            var skuIds = map.Keys.Select(n=>n.SKU_ID).Distinct().ToArray();
            // The query filters by SKU only; owner matching happens in memory for each sku.
            var skuArr = repo.GetByQuery<sku_pack>(n => skuIds.Contains( n.SKU_ID),true,false);
            foreach (var pear in map)
            {
                var  sku = pear.Key;
                // A sku with no matching packs still gets an empty list rather than null.
                var details = skuArr.Where(n => n.OWNER_ID == sku.OWNER_ID && n.SKU_ID == sku.SKU_ID).ToList();
                var v = Activator.CreateInstance(propType) as IList;
                foreach (var one in details)
                { 
                    v.Add(WmsAutoMapper.Mapper.Map<sku_pack, object>(one, Activator.CreateInstance(DtoType)));
                }
                propInfo.SetValue(pear.Value, v);
            }
        }
    }
}
