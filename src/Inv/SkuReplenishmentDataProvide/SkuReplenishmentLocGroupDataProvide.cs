/*
 * Provider that uses the rule's LOC_GROUP as the group key. It takes the per-location quantities
 * for that group from the shared related-data object. The dictionary is returned unfiltered, so
 * any negative entries lower the base class sum, which is then clamped at zero.
 */
using Quantum.FrameWorkCore.EFEx;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    public class SkuReplenishmentLocGroupDataProvide : SkuReplenishmentDataProvoideBase
    {
        private Common.Cache.ISkuReplenishmentInvRelatedData relatedData;

        public SkuReplenishmentLocGroupDataProvide(CrudRepositoryBase repo, Common.Cache.ISkuReplenishmentInvRelatedData relatedData)
            : base(repo)
        {
            this.relatedData = relatedData;
        }

        public override void Init(SCM.WMS7.Model.Models.sku_replenishment skuRep)
        {
            base.Init(skuRep);
            
            // relatedData is scoped to the rule's owner and sku before the lazy lookup in
            // GetLocInvs can run.
            this.relatedData.Init(skuRep.OWNER_ID, skuRep.SKU_ID);
        }
        protected override Dictionary<string, decimal> GetLocInvs()
        {
            var skugroup = this.GetSkuGroup();
            // Passes the group key straight through. The keys of the returned dictionary become
            // GetLocIds.
            return this.relatedData.GetLocInvsByLocGroup(skugroup);
        }
        protected override string GetSkuGroup()
        {
            return this.skuRep.LOC_GROUP;
        }


    }
}
