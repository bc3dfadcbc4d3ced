/*
 * Builds the stock filter strategy for an allocation filter component, holding allocation context
 * (work context, options, owner and rule caches, allocation info, data provider factory) that the
 * constructor sets once. CreateStrategy resolves a DefaultFilterStrategy and initialises it with
 * the component's constraint rule id and the constraints a FilterBuilder derives from the
 * component. The private helpers resolve the rotation rule for the allocation's SKU and turn its
 * details into page infos.
 */
using Quantum.Applications.Infrastructure.DataSourceProvide;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EnumText;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.FilterComponent.Strategy
{
    public class FilterStrategyFactory : IFilterStrategyFactory
    {
        private IWmsWorkContext workContext;
        private AllocateOptions options;
        private AllocateInfo allocateInfo;
        private CacheOwnerInfo ownerInfo;
        private CacheRuleInfo ruleInfo;
        private IDataSourceProvideFactory dataProviderFactory;
        
        public FilterStrategyFactory(IWmsWorkContext workContext
            , AllocateOptions options
            , CacheRuleInfo ruleInfo
            , CacheOwnerInfo ownerInfo
            , AllocateInfo allocateInfo
            , IDataSourceProvideFactory dataProviderFactory)
        {
            this.workContext = workContext;
            this.allocateInfo = allocateInfo;
            this.options = options;
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.dataProviderFactory = dataProviderFactory;
        }        
        /// <summary>
        /// The stock filter of a filter component: its constraint rule plus the area, zone, passage, location, LPN,
        /// receipt and forced-matching settings FilterBuilder turns into constraints.
        /// </summary>
        public SCM.WMS7.Service.Inv.FilterStrategy.IFilterStrategy CreateStrategy(inv_filter_component component)
        {
            // The strategy comes from the work context so it receives its own dependencies; it
            // must be initialised before it is returned.
            var strategy = workContext.Resolve<SCM.WMS7.Service.Inv.FilterStrategy.DefaultFilterStrategy>();
            // A new FilterBuilder per call is enough because it keeps no state between calls.
            strategy.Init(component.CONSTRAINT_ID, new FilterBuilder().BuildConstraints(component));
            return strategy;
        }

        private List<PageInfo> BuildPageInfo(inv_sort_component component)
        {
            // Page infos are derived from the rotation rule details that GetRotations returns.
            return GetRotations(component).ToPageInfos();
        }

        private List<rotation_rule_detail> GetRotations(inv_sort_component component)
        {
            // The rotation rule id is chosen from the SKU owner, owner and SKU of this allocation
            // together with the component's and the options' rotation rule ids.
            var rotationId = ownerInfo.GetSkuRotationRuleId(allocateInfo.SkuOwnerId, allocateInfo.OwnerId,allocateInfo.SkuId
                ,component.ROTATION_RULE_ID, options.RotationRuleId);            
            return ruleInfo.GetRatationRuleDetails(rotationId);
        }        
    }
}
