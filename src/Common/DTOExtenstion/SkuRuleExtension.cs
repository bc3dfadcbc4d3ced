/*
 * Fills in a sku-rule property on each DTO in a list. It reads each DTO's SKU and owner ids as
 * strings and fetches all matching sku_rule rows in one repository query. It then maps each DTO's
 * own rule into a fresh instance of dtoType and assigns it.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Reflection;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DTOExtenstion
{
    public class SkuRuleExtension : DTOExtensionAbstract<sku>
    {

        public SkuRuleExtension(Type dtoType)
            : base(dtoType) { }

        public override void Extend<TSkuDTO>(CrudRepositoryBase repo, List<TSkuDTO> objs)
        {
            if (objs == null) return;
            // The rule goes into the first public property whose declared type equals dtoType; if
            // the DTO type has none, nothing is changed.
            var skuRuleProp = typeof(TSkuDTO).GetProperties().FirstOrDefault(n => n.PropertyType == dtoType);
            if (skuRuleProp == null) return;


            Dictionary<TSkuDTO, dynamic> skuRuleCfgs = new Dictionary<TSkuDTO, dynamic>();
            var skuIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_ID");
            var skuOwnerProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "SKU_OWNER_ID");
            PropertyInfo ownerIdProp = null;
            // The owner key is read from SKU_OWNER_ID when that property exists, otherwise from
            // OWNER_ID.
            if (skuOwnerProp == null)
                ownerIdProp = ReflectionTool.GetPropertyInfoFromCache(typeof(TSkuDTO), "OWNER_ID");
            foreach (var sku in objs)
            {
                dynamic detail = new ExpandoObject();
                if (skuIdProp != null)
                {
                    var skuId = skuIdProp.GetValue(sku);
                    AddDynamicField(detail, "SKU_ID", Convert.ToString(skuId));
                }

                if (skuOwnerProp != null)
                {
                    var ownerId = skuOwnerProp.GetValue(sku);
                    AddDynamicField(detail, "OWNER_ID", Convert.ToString(ownerId));
                }
                else
                {
                    var ownerId = ownerIdProp.GetValue(sku);
                    AddDynamicField(detail, "OWNER_ID", Convert.ToString(ownerId));

                }
                // The dictionary is keyed by DTO instance, so the same object appearing twice in
                // objs makes Add throw.
                skuRuleCfgs.Add(sku, detail);
            }


            List<string> skuIds = new List<string>();
            List<string> ownerIds = new List<string>();

            skuRuleCfgs.Values.ToList().ForEach(f =>
            {
                skuIds.Add(f.SKU_ID);
                ownerIds.Add(f.OWNER_ID);
            });
            // Owners and SKUs are filtered as separate sets, so cross pairs can come back: asking
            // for A/1 and B/2 also returns A/2. The exact-pair match below discards these.
            var skuRules = repo.GetByQuery<sku_rule>(n => ownerIds.Contains(n.OWNER_ID) && skuIds.Contains(n.SKU_ID));
            foreach (var (sku, detail) in skuRuleCfgs)
            {
                // Both string keys must match; a DTO without a matching rule keeps its current
                // property value.
                var skuCfg = skuRules.FirstOrDefault(n => n.OWNER_ID == detail.OWNER_ID && n.SKU_ID == detail.SKU_ID);
                if (skuCfg != null)
                    skuRuleProp.SetValue(sku, WmsAutoMapper.Mapper.Map<sku_rule, object>(skuCfg, Activator.CreateInstance(dtoType)));
            }
        }
    }
}
