/*
 * Works out which location preloaders an allocation run needs from the filter components of the
 * order lines' allocate rules, and adds them to a shared composite. Init must run before
 * CreateInstance. Init resolves each line's allocate rule through the owner cache and keeps only
 * rules whose ROW_VERSION is "V1". It then loads the filter components of those rules.
 * CreateInstance adds the preloaders those components call for and passes every location preloader
 * in the composite the distinct locations of the lines' stock.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.Common;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using SCM.WMS7.Service.Outbound.AllocateNew.DataProvide;

namespace SCM.WMS7.Service.Outbound.AllocateNew.PreLoadProcessor
{
    /// <summary>
    /// 组件相关预处理工厂类
    /// </summary>
    public class ComponentPreLoadProcessorFactory : IPreLoadProcessorFactory
    {
        private readonly CacheRuleInfo ruleInfo;
        private readonly CacheOwnerInfo ownerInfo;
        private readonly IWmsWorkContext workContext;
        private readonly CompositePreLoadProcessor compositePreLoadProcessor;
        private readonly IComponentRelationDataProvide componentRelationDataProvide;
        /// <summary>
        /// Set by Init, together with details, and read again by GetInvs when CreateInstance runs.
        /// </summary>
        private IAllocationInvProvide provide;
        private List<shipping_order_detail> details;
        /// <summary>
        /// Filter components of the kept allocate rules, loaded once in Init; both condition
        /// properties below read this list.
        /// </summary>
        private List<inv_filter_component> filterComponents;

        public ComponentPreLoadProcessorFactory(IWmsWorkContext workContext, CompositePreLoadProcessor compositePreLoadProcessor, CacheRuleInfo ruleInfo, CacheOwnerInfo ownerInfo, IComponentRelationDataProvide componentRelationDataProvide)
        {
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.workContext = workContext;
            this.compositePreLoadProcessor = compositePreLoadProcessor;
            this.componentRelationDataProvide = componentRelationDataProvide;
        }

        public void Init(List<shipping_order_detail> details, IAllocationInvProvide provide)
        {
            this.details = details;
            this.provide = provide;
            // The data provider must be initialised with the rule ids before GetFilterComponent is
            // called, because the components come from those rules.
            this.componentRelationDataProvide.Init(this.GetAllocateRuleIds(details));
            this.filterComponents = this.componentRelationDataProvide.GetFilterComponent();
        }

        private void Init(CompositePreLoadProcessor compositePreLoadProcessor)
        {
            // Every location preloader in the composite is included, not only the ones
            // CreateInstance just added.
            foreach (var processor in compositePreLoadProcessor.PreLoadProcessors.Where(w => w is ILocPreLoadProcessor).Cast<ILocPreLoadProcessor>().ToList())
            {
                processor.Init(GetInvs(this.details, this.provide).Select(s => s.LOC).Distinct().ToList());
            }
        }

        private bool IsExistSkuCountLimit
        {
            get
            {
                // FILTER_LIMIT is a comma-separated list of limit codes, and null or empty means
                // no limits. A component counts only when the list holds the SKU-count code and
                // SKU_COUNT_CHECK_DIMENSION is also set.
                return this.filterComponents.Any(filterComponent =>
                (string.IsNullOrEmpty(filterComponent.FILTER_LIMIT) ? new List<string>() : filterComponent.FILTER_LIMIT.Split(',').ToList()).Contains(AllocateRuleInvFilterLimit.商品数过滤.OrdinalCode()) &&
                !string.IsNullOrEmpty(filterComponent.SKU_COUNT_CHECK_DIMENSION));
            }
        }

        private bool IsProhibitLoc
        {
            get
            {
                // Any single component with a PROHIBIT_LOC value is enough to load the
                // moving-stock data.
                return this.filterComponents.Any(w => !string.IsNullOrEmpty(w.PROHIBIT_LOC));
            }
        }

        /// <summary>
        /// The location preloaders the filter components need, for the locations of the lines' stock: a SKU-count limit
        /// reads the stock and the location groups of the locations (LocGroupInvSkuCountConstraint), a prohibited location
        /// the moves under way (InvMoveLocConstraint).
        /// </summary>
        public IPreLoadProcessor CreateInstance()
        {
            if (IsExistSkuCountLimit)
            {
                compositePreLoadProcessor.Add(workContext.Resolve<LocInvRelatedDataPreLoadProcessor>());
                compositePreLoadProcessor.Add(workContext.Resolve<LocGroupRelatedDataPreLoadProcessor>());
            }
            if (IsProhibitLoc)
            {
                compositePreLoadProcessor.Add(workContext.Resolve<LocInvMovingRelatedDataPreLoadProcessor>());
            }
            // Runs after the Add calls so that the preloaders just added also receive the location
            // list.
            Init(compositePreLoadProcessor);
            return compositePreLoadProcessor;
        }

        private List<vinventory> GetInvs(List<shipping_order_detail> details, IAllocationInvProvide provide)
        {
            // The owner comes from the first line only, so the lines are expected to share one
            // owner.
            var ownerId = details.FirstOrDefault().OWNER_ID;
            var skuIds = details.Select(s => s.SKU_ID).Distinct().ToList();
            // The provider is initialised for that owner before it is asked for stock of the
            // distinct SKUs.
            provide.Init(ownerId);
            return provide.GetInvs(skuIds);
        }

        private List<string> GetAllocateRuleIds(List<shipping_order_detail> details)
        {
            var allocateRuleIds = details.Select(detail =>
                this.ownerInfo.GetSkuAllocateRuleId(detail.SKU_OWNER_ID, detail.OWNER_ID, detail.SKU_ID,
                    detail.ALLOCATE_RULE_ID)).ToArray();
            // The rules are loaded into the cache first so that GetAllocateRule below can find
            // them.
            this.ruleInfo.AddAllocateRules(allocateRuleIds);
            // A rule the cache doesn't return gives null, which never equals "V1", so that rule
            // drops out as well.
            allocateRuleIds = allocateRuleIds.Where(w => this.ruleInfo.GetAllocateRule(w)?.ROW_VERSION == "V1").ToArray();
            // Lines that share a rule give one id, so lines on rules A, A and B yield [A, B].
            return allocateRuleIds.Distinct().ToList();
        }
    }
}
