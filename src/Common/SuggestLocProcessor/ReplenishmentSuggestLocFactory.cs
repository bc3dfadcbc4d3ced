using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.Framework;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.SkuReplenishmentDataProvide;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.SuggestLocProcessor
{
    public class ReplenishmentSuggestLocFactory : IReplenishmentSuggestLocFactory
    {
        IWmsWorkContext unity;
        CacheOwnerInfo ownerInfo;
        ISkuReplenishmentDataFactory skuReplenishmentDataFactroy;

        public string DynamicLocUsage { get; set; }

        public ReplenishmentSuggestLocFactory(IWmsWorkContext unity, CacheOwnerInfo ownerInfo, ISkuReplenishmentDataFactory skuReplenishmentDataFactroy)
        {
            this.unity = unity;
            this.ownerInfo = ownerInfo;
            this.skuReplenishmentDataFactroy = skuReplenishmentDataFactroy;
        }

        /// <summary>
        /// Returns the candidate location ids only when a positive DYNAMIC_TOLOC_QTY is set and the
        /// provider yields at least that many; otherwise null, so no candidate list applies.
        /// </summary>
        private List<string> GetAssignLocIds(sku_replenishment skuRep)
        {
            if (skuRep.DYNAMIC_TOLOC_QTY > 0)
            {
                var locIds = skuReplenishmentDataFactroy.Create(skuRep).GetLocIds();
                if (locIds.Count >= skuRep.DYNAMIC_TOLOC_QTY)
                {
                    return locIds;
                }
            }

            return null;
        }

        /// <summary>
        /// Builds a filter that restricts candidate locations to the replenishment's target
        /// location usage.
        /// </summary>
        private QueryModel BuildLocUsageCondition(sku_replenishment skuRep)
        {
            return new QueryModel
            {
                Items =
                {
                    new ConditionItem
                    {
                        Field = nameof(loc.LOC_USAGE_SC),
                        Value = skuRep.TO_LOC_USAGE
                    }
                }
            };
        }
    }
}
