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
            // Default ordering: available quantity ascending, so smaller stock quantities come
            // first.
            return new List<PageInfo>()
            {
                new PageInfo()
                {
                    // The field is written as "table.column", built with nameof so it follows
                    // renames of vinventory.
                    SortField = $"{nameof(vinventory)}.{nameof(vinventory.AVAILABLE_QTY)}",
                    SortDirection = "ASC",
                }
            };
        }
        /// <summary>
        /// Whether a component sorts by the default order or cycles the aisles (by id or by rotation) is held by a setting the component does not carry; shown nowhere in the tree.
        /// </summary>
        public SCM.WMS7.Service.Inv.SortStrategy.ISortStrategy CreateStrategy(allocate_component component)
        {
            throw new System.NotSupportedException("AllocateSort.SortStrategyFactory.CreateStrategy is not in this tree.");
        }
    }
}
