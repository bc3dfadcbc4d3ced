/*
 * Builds the destination-location suggester for one replenishment setting. It creates a
 * latest-history processor and a putaway-rule processor and initialises both with the same
 * setting. The rule processor also gets a location-usage filter and, when there are enough of
 * them, the setting's dynamic location ids. Both processors are then wrapped in a composite, with
 * the history processor added first.
 */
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
        /// For a dynamic replenishment setting: the destination of the item's recent
        /// replenishments, else a location found by the replenishment putaway rules within the
        /// target usage (among the dynamic locations of the setting when it has enough of them).
        /// </summary>
        public IReplenishmentSuggestLocProcessor Create(sku_replenishment skuRep)
        {
            // Each child needs its own Init call, because CalculatorToLoc reads the setting's
            // owner and SKU from it.
            var latest = new ReplenishmentSuggestLocLatestProcessor(unity);
            latest.Init(skuRep);
            var rule = new ReplenishmentSuggestLocRuleProcessor(unity, ownerInfo, unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheRuleInfo>());
            rule.Init(skuRep);
            rule.SetLocConditions(BuildLocUsageCondition(skuRep));
            rule.SetAssignLocIds(GetAssignLocIds(skuRep));
            var composite = new ReplenishmentSuggestLocCompositeProcessor(unity);
            composite.Init(skuRep);
            // The history processor is added ahead of the rule processor.
            composite.Add(latest);
            composite.Add(rule);
            return composite;
        }

        /// <summary>
        /// Returns the dynamic location ids only when DYNAMIC_TOLOC_QTY is positive and the
        /// provider lists at least that many. For example, a quantity of 3 with only 2 ids returns
        /// null, and so does a quantity of 0. In those cases the rule request's AssignLocIds stays
        /// null.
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
        /// Filter for candidate locations: LOC_USAGE_SC must equal the setting's TO_LOC_USAGE.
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
