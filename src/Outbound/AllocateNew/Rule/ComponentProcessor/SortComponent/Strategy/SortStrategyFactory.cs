/*
 * Builds a DefaultSortStrategy for a sort component. It asks the owner cache for the rotation rule
 * id from the SKU owner, owner, SKU, the component's rule and the options' rule. It then fetches
 * that rule's details from the rule cache, ordered by EXECUTE_SEQ_NO and then LINE_ID, and turns
 * them into PageInfo. The strategy is initialised with those PageInfo entries and the summary
 * dimension list.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using System.Collections.Generic;
using System.Linq;
namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.SortComponent.Strategy
{
    public class SortStrategyFactory : ISortStrategyFactory
    {
        private IWmsWorkContext workContext;
        private AllocateOptions options;
        private AllocateInfo allocateInfo;
        private AllocateShareData shareData;
        private CacheOwnerInfo ownerInfo;
        private CacheRuleInfo ruleInfo;
        public SortStrategyFactory(IWmsWorkContext workContext, AllocateOptions options, CacheRuleInfo ruleInfo, CacheOwnerInfo ownerInfo,AllocateInfo allocateInfo, AllocateShareData shareData)
        {
            this.workContext = workContext;
            this.allocateInfo = allocateInfo;
            this.options = options;
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.shareData = shareData;
        }

        /// <summary>
        /// The stock order of a sort component: its rotation rule's fields, on the stock summed by the component's
        /// comma-separated INV_SUMMARY_DIMENSION (as SortProcessor reads it).
        /// </summary>
        public SCM.WMS7.Service.Inv.SortStrategy.ISortStrategy CreateStrategy(inv_sort_component component)
        {
            var strategy = workContext.Resolve<SCM.WMS7.Service.Inv.SortStrategy.DefaultSortStrategy>();
            // Null or empty gives an empty list; "A,B" gives "A" and "B", with no trimming, so "A,
            // B" gives "A" and " B".
            var summaryDimension = string.IsNullOrEmpty(component.INV_SUMMARY_DIMENSION) ? new List<string>() : component.INV_SUMMARY_DIMENSION.Split(",").ToList();
            strategy.Init(BuildPageInfo(component), summaryDimension);
            return strategy;
        }

        private List<PageInfo> BuildPageInfo(inv_sort_component component)
        {
            // The PageInfo order follows the sorted detail order below, so it fixes the strategy's
            // sort key order.
            return this.GetRotations(component).ToPageInfos();
        }
        private List<rotation_rule_detail> GetRotations(inv_sort_component component)
        {
            var rotationRuleId = this.ownerInfo.GetSkuRotationRuleId(allocateInfo.SkuOwnerId,allocateInfo.OwnerId,allocateInfo.SkuId, component.ROTATION_RULE_ID, options.RotationRuleId);
            return this.ruleInfo.GetRatationRuleDetails(rotationRuleId)
                .OrderBy(n => n.EXECUTE_SEQ_NO)
                .ThenBy(n => n.LINE_ID)
                .ToList();
        }
    }
}
