/*
 * Provider that uses the rule's TO_LOC_USAGE as the group key. It returns the per-location
 * quantities that relatedData.GetLocInvs reports for that usage, with no filtering. Init scopes
 * relatedData to the rule's owner and sku, so lookups match the current rule.
 */
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    public class SkuReplenishmentLocUsageDataProvide : SkuReplenishmentDataProvoideBase
    {
        private Common.Cache.ISkuReplenishmentInvRelatedData relatedData;

        public SkuReplenishmentLocUsageDataProvide(CrudRepositoryBase repo, Common.Cache.ISkuReplenishmentInvRelatedData relatedData)
            : base(repo)
        {
            this.relatedData = relatedData;
        }

        public override void Init(SCM.WMS7.Model.Models.sku_replenishment skuRep)
        {
            base.Init(skuRep);
            // Must follow base.Init, which sets skuRep and clears the cached group before
            // relatedData is re-scoped.
            this.relatedData.Init(skuRep.OWNER_ID, skuRep.SKU_ID);
        }
        protected override Dictionary<string, decimal> GetLocInvs()
        {
            var skuGroup = this.GetSkuGroup();
            // The returned dictionary is used as is. Its keys become GetLocIds and its values are
            // summed by GetInvQty.
            return this.relatedData.GetLocInvs(skuGroup);
        }
        protected override string GetSkuGroup()
        {
            return this.skuRep.TO_LOC_USAGE;
        }


    }
}
