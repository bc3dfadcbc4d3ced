/*
 * Maps an allocate component's SORT_STRATEGY code, compared case-insensitively, to the sort
 * strategy used when allocating stock. An empty or missing code gives the default sort strategy,
 * set up with one ascending sort on available quantity. The two aisle-cycling codes resolve their
 * strategies from the work context. Any other code is a business error.
 */
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System.Collections.Generic;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort
{
    /// <summary>
    /// 按库位循环策略工厂类型
    /// </summary>
    public class SortStrategyFactory : ISortStrategyFactory
    {
        private Quantum.Framework.IWmsWorkContext workContext;

        private AllocateOptions options;

        private AllocateInfo allocateInfo;

        private AllocateShareData shareData;

        private CacheOwnerInfo ownerInfo;

        private CacheRuleInfo ruleInfo;

        public SortStrategyFactory(Quantum.Framework.IWmsWorkContext workContext, AllocateOptions options,CacheRuleInfo ruleInfo, CacheOwnerInfo ownerInfo, AllocateInfo allocateInfo, AllocateShareData shareData)
        {
            this.workContext = workContext;
            this.allocateInfo = allocateInfo;
            this.options = options;
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.shareData = shareData;
        }
        /// <summary>
        /// 生成默认排序字典
        /// </summary>
        /// <returns></returns>
        private List<PageInfo> BuildPageInfo()
        {
            return new List<PageInfo>()
            {
                new PageInfo()
                {
                    // The field is written as table.column, here vinventory.AVAILABLE_QTY. ASC
                    // puts rows with less available quantity first.
                    SortField = $"{nameof(vinventory)}.{nameof(vinventory.AVAILABLE_QTY)}",
                    SortDirection = "ASC",
                }
            };
        }
        /// <summary>
        /// The sort of the component's SORT_STRATEGY; the code is the class name: the tree shows no other code
        /// ("PassageCycleById" -> PassageCycleByIdStrategy, "PassageCycleByRotation" -> PassageCycleByRotationStrategy); none
        /// gives the default order (BuildPageInfo, the smaller available quantity first).
        /// </summary>
        public SCM.WMS7.Service.Inv.SortStrategy.ISortStrategy CreateStrategy(allocate_component component)
        {
            switch (component.SORT_STRATEGY?.ToLowerInvariant())
            {
                case null:
                case "":
                    var strategy = workContext.Resolve<SCM.WMS7.Service.Inv.SortStrategy.DefaultSortStrategy>();
                    // Init gets the single ascending sort and null for its second argument.
                    strategy.Init(BuildPageInfo(), null);
                    return strategy;
                // Cycling strategies are returned as resolved; this factory calls no Init on them.
                case "passagecyclebyid": return workContext.Resolve<PassageCycleByIdStrategy>();
                case "passagecyclebyrotation": return workContext.Resolve<PassageCycleByRotationStrategy>();
                // The localised error names the component id and the code as given, not the
                // lower-cased form used for matching.
                default: throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(Quantum.FrameWorkCore.WebUI.C.R("分配组件[{0}]排序策略[{1}]不存在"), component.COMPONENT_ID, component.SORT_STRATEGY));
            }
        }
    }
}
