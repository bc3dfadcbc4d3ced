/*
 * Fills one property on each item of a list with SKU details looked up in the repository. Each
 * item's SKU id and owner id are read by reflection into an expando object. All matching sku rows
 * are then fetched in one query, plus sku_class rows when the target DTO type has class-name
 * properties. Each match is mapped into a new dtoType instance, given its class names and assigned
 * to the item's property of type dtoType.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class SkuExtension : DTOExtensionAbstract<sku>
    {
        public SkuExtension(Type dtoType) : base(dtoType)
        {
        }

        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
            {
                return;
            }

            // Takes the first property of the item type whose declared type is exactly dtoType;
            // without one there is nothing to fill, so the method returns.
            PropertyInfo outParamInfo = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (outParamInfo == null)
            {
                return;
            }

            // Keyed by item reference, so the same object appearing twice in objs makes Add throw.
            var exObjs = new Dictionary<TSkuDTO, dynamic>();
            var skuIdInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), nameof(sku.SKU_ID));
            // The owner id comes from SKU_OWNER_ID when the item type has it, otherwise from
            // OWNER_ID.
            var ownderIdInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_OWNER_ID");
            PropertyInfo ownerIdInfo_for_scrtp = null;
            if (ownderIdInfo == null)
            {
                ownerIdInfo_for_scrtp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), nameof(sku.OWNER_ID));
            }
            foreach (var obj in objs)
            {
                dynamic exObj = new ExpandoObject();
                if (skuIdInfo != null)
                {
                    var skuId = skuIdInfo.GetValue(obj);
                    // Values become strings so they can be compared with the string key columns of
                    // sku.
                    AddDynamicField(exObj, nameof(sku.SKU_ID), Convert.ToString(skuId));
                }
                if (ownderIdInfo != null)
                {
                    var ownerId = ownderIdInfo.GetValue(obj);
                    AddDynamicField(exObj, nameof(sku.OWNER_ID), Convert.ToString(ownerId));
                }
                else
                {
                    var ownerId = ownerIdInfo_for_scrtp.GetValue(obj);
                    AddDynamicField(exObj, nameof(sku.OWNER_ID), Convert.ToString(ownerId));
                }
                exObjs.Add(obj, exObj);
            }

            var skuIds = new List<string>();
            var ownerIds = new List<string>();
            exObjs.Values.ToList().ForEach(f =>
            {
                skuIds.Add(f.SKU_ID);
                ownerIds.Add(f.OWNER_ID);
            });

            #region Sku

            // Owner and SKU ids are matched independently, so items (A,1) and (B,2) can also bring
            // back row (A,2); the exact pair is picked per item further down.
            var skus = repo.GetByQuery<sku>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID), true, false);
            #endregion

            #region SkuClass

            var skuClassIdsFileds = new List<string>() { nameof(tk_task_sku_info.SKU_CLASS_NAME), nameof(tk_task_sku_info.SKU_CLASS_NAME2) };
            List<sku_class> skuClasses = null;
            // The class table is queried only when the DTO declares SKU_CLASS_NAME or
            // SKU_CLASS_NAME2.
            if (dtoType.GetProperties().Any(a => skuClassIdsFileds.Contains(a.Name)))
            {
                var skuClassIds = new List<string>();
                skuClassIds.AddRange(skus.Select(s => s.SKU_CLASS_ID).Distinct());
                skuClassIds.AddRange(skus.Select(s => s.SKU_CLASS_ID2).Distinct());
                skuClasses = repo.GetByQuery<sku_class>(n => skuClassIds.Contains(n.SKU_CLASS_ID), true, false);
            }
            #endregion

            foreach (var skuKey in exObjs)
            {
                dynamic detail = skuKey.Value;
                var sku = skus.FirstOrDefault(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID);
                // Items with no matching sku keep their property unchanged.
                if (sku != null)
                {
                    var item = WmsAutoMapper.Mapper.Map<sku, object>(sku, Activator.CreateInstance(dtoType));

                    // A name is set only when the sku has that class id and the DTO has both the
                    // id and the name property; if no class row matches, the name is set to null.
                    if (!string.IsNullOrWhiteSpace(sku.SKU_CLASS_ID) && dtoType.GetProperty(nameof(tk_task_sku_info.SKU_CLASS_ID)) != null && dtoType.GetProperty(nameof(tk_task_sku_info.SKU_CLASS_NAME)) != null)
                    {
                        dtoType.GetProperty(nameof(tk_task_sku_info.SKU_CLASS_NAME)).SetValue(item, skuClasses?.FirstOrDefault(f => f.SKU_CLASS_ID == sku.SKU_CLASS_ID)?.SKU_CLASS_NAME);
                    }
                    if (!string.IsNullOrWhiteSpace(sku.SKU_CLASS_ID2) && dtoType.GetProperty(nameof(tk_task_sku_info.SKU_CLASS_ID2)) != null && dtoType.GetProperty(nameof(tk_task_sku_info.SKU_CLASS_NAME2)) != null)
                    {
                        dtoType.GetProperty(nameof(tk_task_sku_info.SKU_CLASS_NAME2)).SetValue(item, skuClasses?.FirstOrDefault(f => f.SKU_CLASS_ID == sku.SKU_CLASS_ID2)?.SKU_CLASS_NAME);
                    }
                    // Writes the filled DTO back onto the caller's original item.
                    outParamInfo.SetValue(skuKey.Key, item);
                }
            }
        }
    }
}
