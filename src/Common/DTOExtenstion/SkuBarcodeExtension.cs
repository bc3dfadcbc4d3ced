/*
 * Fills a barcode-typed property on each DTO in a list. It reads each DTO's SKU and owner ids by
 * reflection into a dynamic record, then loads the matching sku_barcode rows in one repository
 * query. The first row matching each DTO's exact pair is mapped onto a new instance of the
 * constructor's DTO type and assigned to that property. DTOs with no matching row are left
 * untouched.
 */
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using WmsAutoMapper;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 加载商品条码扩展类
    /// </summary>
    public class SkuBarcodeExtension : DTOExtensionAbstract<sku>
    {
        public SkuBarcodeExtension(Type dtoType) : base(dtoType)
        {
        }

        /// <summary>
        /// 加载商品条码
        /// </summary>
        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
            {
                return;
            }
            // Only the first public property whose type is exactly dtoType is filled; a DTO type
            // without such a property is skipped entirely.
            PropertyInfo skuDtoPropInfo = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType.Equals(this.dtoType));
            if (skuDtoPropInfo == null)
            {
                return;
            }

            // Keyed by the DTO object itself, so passing the same object twice makes Add throw.
            var detailsDynamiceDicJoint = new Dictionary<TSkuDTO, object>();
            var modelSkuIdPropInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_ID");
            var modelSkuOwnerIdPropInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_OWNER_ID");
            PropertyInfo modelOwnerIdPropInfo = null;
            // SKU_OWNER_ID takes precedence; OWNER_ID is looked up only when the DTO has no
            // SKU_OWNER_ID property.
            if (modelSkuOwnerIdPropInfo == null)
            {
                modelOwnerIdPropInfo = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "OWNER_ID");
            }
            foreach (var obj in objs)
            {
                dynamic detailDynamicItem = new ExpandoObject();
                if (modelSkuIdPropInfo != null)
                {
                    var propValue = modelSkuIdPropInfo.GetValue(obj);
                    AddDynamicField(detailDynamicItem, "SKU_ID", Convert.ToString(propValue));
                }
                if (modelSkuOwnerIdPropInfo != null)
                {
                    var propValueSkuOwnerId = modelSkuOwnerIdPropInfo.GetValue(obj);
                    AddDynamicField(detailDynamicItem, "OWNER_ID", Convert.ToString(propValueSkuOwnerId));
                }
                else
                {
                    var propValue = modelOwnerIdPropInfo.GetValue(obj);
                    AddDynamicField(detailDynamicItem, "OWNER_ID", Convert.ToString(propValue));
                }
                detailsDynamiceDicJoint.Add(obj, detailDynamicItem);
            }

            List<string> skuIds = new List<string>();
            List<string> ownerIds = new List<string>();
            detailsDynamiceDicJoint.Values.ToList()
                .ForEach((dynamic f) =>
                {
                    skuIds.Add(f.SKU_ID);
                    ownerIds.Add(f.OWNER_ID);
                });

            // The two id lists are filtered independently, so the query can return cross pairs:
            // inputs (A,O1) and (B,O2) also fetch (A,O2), which the exact-pair match below
            // discards.
            List<sku_barcode> skuBarCodes = repo.GetByQuery<sku_barcode>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
            foreach (var detailsDynamiceDicPair in detailsDynamiceDicJoint)
            {
                dynamic detail = detailsDynamiceDicPair.Value;
                // When several rows share the same owner and SKU, the first one returned wins.
                var barcode = skuBarCodes.FirstOrDefault(n => (n.OWNER_ID == detail.OWNER_ID) && (n.SKU_ID == detail.SKU_ID));
                if (barcode != null)
                {
                    // A new dtoType instance is created for each match as the mapping target.
                    skuDtoPropInfo.SetValue(detailsDynamiceDicPair.Key, WmsAutoMapper.Mapper.Map<sku_barcode, object>(barcode, Activator.CreateInstance(this.dtoType)));
                }
            }
        }
    }
}
