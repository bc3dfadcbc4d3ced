/*
 * Attaches barcode rows to a list of SKU DTOs using reflection. Each DTO's SKU id and owner id are
 * copied into a dynamic record keyed by that DTO. All ids are then fetched in one repository
 * query, and the rows matching each DTO's exact pair are mapped onto a new instance of the target
 * property type and assigned. DTOs without a matching property, or without matching rows, are left
 * untouched.
 */
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class SkuBarcodeListExtension : DTOExtensionAbstract<sku>
    {
        public SkuBarcodeListExtension(Type dtoType) : base(dtoType)
        {
        }
        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            // Only the first public property whose type equals propType exactly is filled; if
            // there is none, the call returns without querying.
            var prop = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType == propType);
            if (prop == null)
            {
                return;
            }
            var dic = new Dictionary<TSkuDTO, dynamic>();


            var skuIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_ID");
            var skuOwnerIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_OWNER_ID");
            PropertyInfo ownerIdProp = null;
            // The owner id comes from OWNER_ID only when SKU_OWNER_ID is absent.
            if (skuOwnerIdProp == null)
            {
                ownerIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "OWNER_ID");
            }

            foreach (var obj in objs)
            {
                dynamic detail = new ExpandoObject();
                if (skuIdProp != null)
                {
                    var skuId = skuIdProp.GetValue(obj);
                    AddDynamicField(detail, "SKU_ID", Convert.ToString(skuId));
                }

                if (skuOwnerIdProp != null)
                {
                    var ownerId = skuOwnerIdProp.GetValue(obj);
                    AddDynamicField(detail, "OWNER_ID", Convert.ToString(ownerId));
                }
                else
                {
                    var ownerId = ownerIdProp.GetValue(obj);
                    AddDynamicField(detail, "OWNER_ID", Convert.ToString(ownerId));
                }
                dic.Add(obj, detail);
            }

            List<string> skuIds = new List<string>();
            List<string> ownerIds = new List<string>();

            dic.Values.ToList().ForEach(f =>
            {
                skuIds.Add(f.SKU_ID);
                ownerIds.Add(f.OWNER_ID);
            });

            // This filter pairs any listed owner with any listed SKU, so for DTOs (A,1) and (B,2)
            // it also returns rows for (A,2) and (B,1).
            var detailInfos = repo.GetByQuery<sku_barcode_list>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
            foreach(var infoItem in dic)
            {
                var detail = infoItem.Value;
                // The in-memory filter keeps only this DTO's own owner and SKU pair, dropping the
                // cross matches the query returned.
                var tems = detailInfos.Where(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID).ToList();
                if (tems != null && tems.Any())
                {
                    prop.SetValue(infoItem.Key,WmsAutoMapper.Mapper.Map(tems, Activator.CreateInstance(propType)));
                }
            }


        }
    }
}
