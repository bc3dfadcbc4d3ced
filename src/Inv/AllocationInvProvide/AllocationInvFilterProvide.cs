/*
 * Filters the inventory rows returned by the wrapped provider with an optional lot condition.
 * SetLotCondition stores the condition and returns the same instance, so it can be chained before
 * GetInvs. GetInvs then asks the inner provider (provide) for the rows and applies the stored
 * condition to them in memory.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.AllocationInvProvide;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Inv.AllocationInvProvide
{
    /// <summary>
    /// 分配 库存筛选卖方 分配库存提供者
    /// 轨迹：AllocationInvFilterProvide
    /// </summary>
    public class AllocationInvFilterProvide : AllocationInvProvideDecorator
    {
        /// <summary>
        /// 工作上下文
        /// </summary>
        private IWmsWorkContext workContext;
        /// <summary>
        /// 库存搜索条件
        /// </summary>
        private QueryModel lotFliterConditions;

        /// <summary>
        /// 构造方法
        /// </summary>
        public AllocationInvFilterProvide(IWmsWorkContext workContext)
        {
            this.workContext = workContext;
        }

        /// <summary>
        /// 根据SKU获取库存
        /// </summary>
        public override List<vinventory> GetInvs(List<string> skuIds)
        {
            // With no inner provider, the result is an empty list rather than null.
            if (provide == null)
            {
                return new List<vinventory>();
            }

            List<vinventory> invs = provide.GetInvs(skuIds);

            // A null condition or one with no items leaves the inner provider's rows unchanged.
            if (lotFliterConditions != null && lotFliterConditions.Items.Count > 0)
            {
                // AsQueryable over the already loaded list means the dynamic-search Where runs in
                // memory, not against the database.
                invs = invs.AsQueryable().Where(lotFliterConditions).ToList();
            }
            
            return invs;
        }

        /// <summary>
        /// 设置批次条件
        /// </summary>
        public override IAllocationInvProvide SetLotCondition(QueryModel lotCondition)
        {
            // Replaces any earlier condition; passing null turns filtering off for later GetInvs
            // calls.
            this.lotFliterConditions = lotCondition;
            return this;
        }
    }
}
