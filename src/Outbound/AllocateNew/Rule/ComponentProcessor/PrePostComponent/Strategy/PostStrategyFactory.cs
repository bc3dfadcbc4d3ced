/*
 * Turns a pre/post component's POST_STRATEGY text into a post strategy resolved from the work
 * context. Matching ignores case, and a null or unknown code throws a BusinessException naming the
 * component and the strategy. The factory also holds the options, allocation info, owner and rule
 * caches and share data. Its private helpers turn the rotation rule chosen for the SKU into
 * ordered PageInfo entries.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.Enum;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.PrePostComponent.Strategy
{
    public class PostStrategyFactory : IPostStrategyFactory
    {
        private IWmsWorkContext workContext;
        private AllocateOptions options;
        private AllocateInfo allocateInfo;
        private AllocateShareData shareData;
        private CacheOwnerInfo ownerInfo;
        private CacheRuleInfo ruleInfo;
        public PostStrategyFactory(IWmsWorkContext workContext, AllocateOptions options, CacheRuleInfo ruleInfo, CacheOwnerInfo ownerInfo, AllocateInfo allocateInfo, AllocateShareData shareData)
        {
            this.workContext = workContext;
            this.allocateInfo = allocateInfo;
            this.options = options;
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.shareData = shareData;
        }

        /// <summary>
        /// Converts the ordered rotation details into PageInfo entries with ToPageInfos.
        /// </summary>
        private List<PageInfo> BuildPageInfo(inv_sort_component component)
        {
            return this.GetRotations(component).ToPageInfos();
        }
        private List<rotation_rule_detail> GetRotations(inv_sort_component component)
        {
            // Passes the SKU owner, owner, SKU, the component's rule id and the options' rule id;
            // CacheOwnerInfo decides which id wins.
            var rotationRuleId = this.ownerInfo.GetSkuRotationRuleId(allocateInfo.SkuOwnerId, allocateInfo.OwnerId, allocateInfo.SkuId, component.ROTATION_RULE_ID, options.RotationRuleId);
            return this.ruleInfo.GetRatationRuleDetails(rotationRuleId)
                .OrderBy(n => n.EXECUTE_SEQ_NO)
                .ThenBy(n => n.LINE_ID)
                .ToList();
        }
        /// <summary>
        /// The post strategy of the component's POST_STRATEGY; the code is the class name: the tree shows no other code
        /// ("Null", "SplitToCase", "UpdateOrderQty", "TriggerReplenishment" -> NullPostStrategy, SplitToCaseStrategy,
        /// UpdateOrderQtyStrategy, TriggerReplenishmentStrategy).
        /// </summary>
        public IPostStrategy CreateStrategy(pre_post_component component)
        {
            // ToLowerInvariant makes "SplitToCase" and "SPLITTOCASE" match alike; a null
            // POST_STRATEGY gives a null switch value and falls to default.
            switch (component.POST_STRATEGY?.ToLowerInvariant())
            {
                case "null": return workContext.Resolve<NullPostStrategy>();
                case "splittocase": return workContext.Resolve<SplitToCaseStrategy>();
                case "updateorderqty": return workContext.Resolve<UpdateOrderQtyStrategy>();
                case "triggerreplenishment": return workContext.Resolve<TriggerReplenishmentStrategy>();
                // The message template goes through C.R before formatting, with the component id
                // as {0} and the raw strategy text as {1}.
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("预操作后操作组件[{0}]策略[{1}]不存在"), component.COMPONENT_ID, component.POST_STRATEGY));
            }
        }
    }
}
