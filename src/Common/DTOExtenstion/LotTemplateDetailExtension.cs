/*
 * Fills a list property on each DTO with the lot template detail rows for that DTO's SKU. SKU and
 * owner keys are first copied by reflection into one dynamic object per DTO. Two batched queries
 * then load the matching sku rows and their template details. Finally, each DTO is matched back to
 * its sku in memory.
 */
using AutoMapper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.Contract.WMS7.DTO;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    /// <summary>
    /// 对象扩展类
    /// </summary>
    public class LotTemplateDetailExtension : DTOExtensionAbstract<sku>
    {
        public LotTemplateDetailExtension(Type dtoType) : base(dtoType)
        {
        }
        /// <summary>
        /// 对象扩展
        /// </summary>
        /// <typeparam name="TSkuDTO">扩展目标类型</typeparam>
        /// <param name="repo">数据查询对象（为了执行EF查询）</param>
        /// <param name="objs">需要扩展的目标对象集合</param>
        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null)
                return;

            // Only a property named exactly like dtoType is filled; without one the DTOs are left
            // untouched.
            var propInfo = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.Name == dtoType.Name);
            if (propInfo == null)
                return;

            // Keyed by the DTO instance itself, so a list holding an object equal to an earlier
            // one makes Add throw.
            Dictionary<TSkuDTO, dynamic> temp = new Dictionary<TSkuDTO, dynamic>();
            var skuProp = typeof(TSkuDTO).GetPropertyInfoFromCache("SKU_ID");
            var ownerProp = typeof(TSkuDTO).GetPropertyInfoFromCache("OWNER_ID");
            var skuOwnerProp = typeof(TSkuDTO).GetPropertyInfoFromCache("SKU_OWNER_ID");
            foreach (var obj in objs)
            {
                dynamic expandoDTO = new System.Dynamic.ExpandoObject();
                if (skuProp != null)
                {
                    AddDynamicField(expandoDTO, "SKU_ID", Convert.ToString(skuProp.GetValue(obj)));
                }
                if (skuOwnerProp != null)
                {
                    AddDynamicField(expandoDTO, "SKU_OWNER_ID", Convert.ToString(skuOwnerProp.GetValue(obj)));
                }
                else
                {
                    // An empty SKU_OWNER_ID means the owner is taken from OWNER_ID in the steps
                    // below.
                    AddDynamicField(expandoDTO, "SKU_OWNER_ID", string.Empty);
                }
                if (ownerProp != null)
                {
                    AddDynamicField(expandoDTO, "OWNER_ID", Convert.ToString(ownerProp.GetValue(obj)));
                }
                temp.Add(obj, expandoDTO);
            }

            List<string> skuIds = new List<string>();
            List<string> ownerIds = new List<string>();

            temp.Values.ToList().ForEach(f =>
             {
                 skuIds.Add(f.SKU_ID);
                 // The SKU owner wins over OWNER_ID; e.g. SKU_OWNER_ID "" and OWNER_ID "A" gives
                 // "A".
                 ownerIds.Add(string.IsNullOrEmpty(f.SKU_OWNER_ID) ? f.OWNER_ID : f.SKU_OWNER_ID);
             });

            skuIds = skuIds.Distinct().ToList();
            ownerIds = ownerIds.Distinct().ToList();

            // The two lists filter independently, so rows pairing one DTO's SKU with another DTO's
            // owner can also come back; the per-DTO match below picks the right row.
            var skuData = repo.GetByQuery<sku>(n => skuIds.Contains(n.SKU_ID) && ownerIds.Contains(n.OWNER_ID), true, false);
            var lotTemplateIds = skuData.Select(s => s.LOT_TEMPLATE_ID).Distinct().ToList();
            List<lot_template_detail> details = repo.GetByQuery<lot_template_detail>(n => lotTemplateIds.Contains(n.LOT_TEMPLATE_ID), true, false);

            foreach (var item in temp)
            {
                dynamic detail = item.Value;
                var ownerId = string.IsNullOrEmpty(detail.SKU_OWNER_ID) ? detail.OWNER_ID : detail.SKU_OWNER_ID;
                // The first sku with the same owner and SKU ID is used; a DTO with no such sku
                // keeps its property value.
                var sku = skuData.FirstOrDefault(n => n.OWNER_ID == ownerId && n.SKU_ID == detail.SKU_ID);
                if (sku != null)
                {
                    var lotDetails = details.FindAll(l => l.LOT_TEMPLATE_ID == sku.LOT_TEMPLATE_ID);
                    if (lotDetails != null && lotDetails.Any())
                    {
                        // A new list of the property's type is built for each DTO, and each detail
                        // is mapped onto a fresh dtoType instance. The list is set only when at
                        // least one detail matches the sku's template.
                        var val = Activator.CreateInstance(propType) as System.Collections.IList;
                        foreach (var lotDetail in lotDetails)
                        {
                            val.Add(WmsAutoMapper.Mapper.Map(lotDetail, Activator.CreateInstance(dtoType)));
                        }
                        propInfo.SetValue(item.Key, val);
                    }
                }
            }
        }
    }
}
