/*
 * Measures inventory-count accuracy per item. Detail rows are grouped by count order and by an
 * item key the subclass picks, their differences are summed, and an item whose sum is non-zero
 * counts as abnormal. Counts add into the caller's KPIDataDTO, so its AbnormalOrderIds must
 * already be non-null.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.DTO;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    public abstract class InvCountAccuracyItemCountBase : InvCountAccuracyBase
    {
        public InvCountAccuracyItemCountBase(CrudRepositoryBase repo, IWhKpiRuleRelatedData ruleRelatedData) : base(repo, ruleRelatedData) { }

        protected override void AppendKPIData(IQueryable<inv_count_detail> query, KPIDataDTO kpiData)
        {
            // Maps count order id to item key to summed difference, so several detail rows for one
            // item merge into one entry.
            var itemDiffQtyDictForOrder = new Dictionary<string, Dictionary<string, decimal>>();
            foreach (var item in query)
            {
                var key = GetItem(item);
                if (!itemDiffQtyDictForOrder.ContainsKey(item.INVCOUNT_ID))
                {
                    itemDiffQtyDictForOrder.Add(item.INVCOUNT_ID, new Dictionary<string, decimal>());
                }
                if (!itemDiffQtyDictForOrder[item.INVCOUNT_ID].ContainsKey(key))
                {
                    itemDiffQtyDictForOrder[item.INVCOUNT_ID].Add(key, 0);
                }
                // A null DIFF_QTY adds 0. With signed sums, +2 and -2 cancel and the item counts
                // as accurate; with IsCalcAbs they make 4 and it is abnormal.
                itemDiffQtyDictForOrder[item.INVCOUNT_ID][key] += GetDiffQty(item);
            }

            foreach (var itemDiffQtyDict in itemDiffQtyDictForOrder)
            {
                kpiData.TotalCount += itemDiffQtyDict.Value.Count;
                // An order whose items sum to 0, 3 and -1 adds 3 to TotalCount, 2 to
                // AbnormalCount, and its id once.
                var abnormalCount = itemDiffQtyDict.Value.Where(x => x.Value != decimal.Zero).Count();
                if (abnormalCount > 0)
                {
                    kpiData.AbnormalCount += abnormalCount;
                    kpiData.AbnormalOrderIds.Add(itemDiffQtyDict.Key);
                }
            }
        }

        protected abstract string GetItem(inv_count_detail item);

        private decimal GetDiffQty(inv_count_detail item)
        {
            if (!IsCalcAbs)
            {
                return item.DIFF_QTY.GetValueOrDefault();
            }
            return Math.Abs(item.DIFF_QTY.GetValueOrDefault());
        }

    }
}
