/*
 * Sorts inventory rows as one link of a sort chain. It first collapses the rows into summary rows,
 * then orders those with the page sort settings and any per-field comparers, and finally expands
 * each summary row back into the original rows of its group. Init must run before Sort so the sort
 * settings and summary dimensions are in place.
 */
using Quantum.Applications.Infrastructure.DataSourceProvide;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Inv.SummaryInv;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SortStrategy
{
    /// <summary>
    /// 默认库存排序实现类
    /// </summary>
    public class DefaultSortStrategy : SortStrategyChain
    {
        private ISummaryInvProcessor summaryInvProcessor;
        private List<PageInfo> pageInfos;
        private VInventoryDataSourceProvide dataSourceProvide;
        private Dictionary<string, IValueComparable> valueComparables;

        public DefaultSortStrategy(VInventoryDataSourceProvide dataSourceProvide, ISummaryInvProcessor summaryInvProcessor)
        {
            this.dataSourceProvide = dataSourceProvide;
            this.summaryInvProcessor = summaryInvProcessor;
        }
        public void Init(List<PageInfo> pageInfos,List<string> summaryDimension)
        {
            this.pageInfos = pageInfos;
            this.summaryInvProcessor.Init(summaryDimension);
        }


        /// <summary>
        /// Original rows come back grouped, and each group sits where its summary row was sorted
        /// to.
        /// </summary>
        protected override List<vinventory> ProcessSort(List<vinventory> invs)
        {
            // isUsedFirstInv is left false, so each group is represented by a newly built combined
            // row.
            invs = this.summaryInvProcessor.Summary(invs);
            // valueComparables is still null here when AddComparable was never called.
            invs = invs.Sort(this.pageInfos, this.dataSourceProvide, this.valueComparables,true);
            //需要将转换后的，置换成原先的库存
             invs = this.summaryInvProcessor.OrignalMapping(invs);
            return invs;
        }

        public void AddComparable(string field,IValueComparable comparable)
        {
            if (this.valueComparables == null)
            {
                this.valueComparables = new Dictionary<string, IValueComparable>();
            }
            // A second comparer for the same field replaces the first.
            if (this.valueComparables.ContainsKey(field)) {
                this.valueComparables.Remove(field);
            }
            this.valueComparables.Add(field, comparable);
        }
    }
}
