/*
 * Builds the stock filter for an allocate component. A default filter strategy is resolved from
 * the work context and given one condition: the stock view's available quantity is compared with
 * the quantity the line can still allocate. The comparison uses the operator that the component's
 * ORDER_DIFF_QTY code maps to.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Filter
{
    public class FilterStrategyFactory : IFilterStrategyFactory
    {
        Quantum.Framework.IWmsWorkContext workContext;

        AllocateOptions options;

        AllocateInfo allocateInfo;

        AllocateShareData shareData;

        CacheOwnerInfo ownerInfo;

        CacheRuleInfo ruleInfo;

        public FilterStrategyFactory(Quantum.Framework.IWmsWorkContext workContext, AllocateOptions options,CacheRuleInfo ruleInfo,CacheOwnerInfo ownerInfo, AllocateInfo allocateInfo, AllocateShareData shareData)
        {
            this.workContext = workContext;
            this.allocateInfo = allocateInfo;
            this.options = options;
            this.ruleInfo = ruleInfo;
            this.ownerInfo = ownerInfo;
            this.shareData = shareData;
        }

        /// <summary>
        /// The stock filter of an allocate component: the stock whose available quantity stands to the line's
        /// still-allocatable quantity as the component's ORDER_DIFF_QTY option says (BuildConditions).
        /// </summary>
        public SCM.WMS7.Service.Inv.FilterStrategy.IFilterStrategy CreateStrategy(allocate_component component)
        {
            var strategy = workContext.Resolve<SCM.WMS7.Service.Inv.FilterStrategy.DefaultFilterStrategy>();
            // Init gets null for its first argument and the single-condition list from
            // BuildConditions.
            strategy.Init(null, BuildConditions(component));
            return strategy;
        }

        /// <summary>
        /// 构建条件
        /// </summary>
        /// <returns></returns>
        private List<constraints_detail> BuildConditions(allocate_component component)
        {
            List<constraints_detail> result = new List<constraints_detail>();
            // The compared value is CanAllocateQty as it stands when the filter is built, so a
            // later change in the allocatable quantity needs a new filter.
            string method = GetOperation(component.ORDER_DIFF_QTY);
            // The condition targets the AVAILABLE_QTY column of the vinventory table, with the
            // line's still-allocatable quantity as the value and the mapped operator as the
            // method.
            result.Add(nameof(vinventory.AVAILABLE_QTY).ToConstraintDetail(nameof(vinventory), allocateInfo.CanAllocateQty, method));
            return result;
        }

        /// <summary>
        /// 获取操作符
        /// </summary>
        /// <param name="opt"></param>
        /// <returns></returns>
        private string GetOperation(string opt)
        {
            // The code is read as an AllocateRuleAllocateOrderDiffQtyFilter member, with 三者 passed
            // as the fallback argument. That member's code is then looked up as a field of
            // SerachMethod to give the operator string.
            return opt.ToCodeEnum(AllocateRuleAllocateOrderDiffQtyFilter.三者)
                .Code().GetFieldValue(typeof(SerachMethod));
        }
    }
}
