/*
 * Base for chained sorts: each link reorders the list in ProcessSort and hands the result to the
 * strategy set by SetNext, so the links apply in chain order.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Inv.SortStrategy
{
    /// <summary>
    /// 责任链排序库存
    /// </summary>
    public abstract class SortStrategyChain : ISortStrategy
    {
        private ISortStrategy nextStrategy;

        protected abstract List<vinventory> ProcessSort(List<vinventory> invs);

        public void SetNext(ISortStrategy nextStrategy)
        {
            this.nextStrategy = nextStrategy;
        }

        public List<vinventory> Sort(List<vinventory> invs)
        {
            invs = this.ProcessSort(invs);
            // The last link has no next strategy and returns its own result.
            if(this.nextStrategy != null)
            {
                invs = this.nextStrategy.Sort(invs);
            }
            return invs;
        }
    }
}
