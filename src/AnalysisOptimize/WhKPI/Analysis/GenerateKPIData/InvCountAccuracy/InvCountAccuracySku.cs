/*
 * Inventory-count accuracy by SKU: each distinct SKU_ID in a count order is one assessed item,
 * abnormal when its summed difference is non-zero.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache.Rule.WhKpi;

namespace SCM.WMS7.Service.AnalysisOptimize.WhKPI.Analysis.GenerateKPIData.InvCountAccuracy
{
    public class InvCountAccuracySku : InvCountAccuracyItemCountBase
    {
        public InvCountAccuracySku(CrudRepositoryBase repo, IWhKpiRuleRelatedData ruleRelatedData) : base(repo, ruleRelatedData) { }

        protected override string GetItem(inv_count_detail item)
        {
            return item.SKU_ID;
        }
    }
}
