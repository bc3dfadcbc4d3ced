/*
 * Provider that uses the rule's single LOC as the group key. It asks the shared related-data
 * object for that location's quantity and exposes it as a one-entry dictionary.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide
{
    public class SkuReplenishmentLocDataProvoide : SkuReplenishmentDataProvoideBase
    {
        private Common.Cache.ISkuReplenishmentInvRelatedData relatedData;

        public SkuReplenishmentLocDataProvoide(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, Common.Cache.ISkuReplenishmentInvRelatedData relatedData)
            : base(repo)
        {
            this.relatedData = relatedData;
        }

        public override void Init(SCM.WMS7.Model.Models.sku_replenishment skuRep)
        {
            base.Init(skuRep);
            // Runs after base.Init so skuRep is set. relatedData is then scoped to this rule's
            // owner and sku before any quantity lookup.
            this.relatedData.Init(skuRep.OWNER_ID, skuRep.SKU_ID);
        }
        protected override Dictionary<string, decimal> GetLocInvs()
        {
            var skuGroup = this.GetSkuGroup();
            var qty = this.relatedData.GetLocInv(skuGroup);
            var result = new Dictionary<string, decimal>();
            // Only positive quantities are kept. A quantity of 0 or -2 gives an empty dictionary,
            // so GetLocIds is empty and GetInvQty is 0. A quantity of 7 gives {LOC: 7}.
            if (qty > 0)
            {
                result.Add(skuGroup, qty);
            };
            return result;
        }
        protected override string GetSkuGroup()
        {
            return this.skuRep.LOC;
        }


    }
}
