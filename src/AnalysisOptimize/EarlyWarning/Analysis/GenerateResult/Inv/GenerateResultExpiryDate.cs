/*
 * Flags stock that reaches its expiry within a threshold, by matching the compared date minus now,
 * in fractional days, against the sku's threshold.
 */
using System;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv
{
    /// <summary>
    /// 预警-库存到效期
    /// </summary>
    public class GenerateResultExpiryDate : GenerateResultInvBase
    {
        public GenerateResultExpiryDate(CrudRepositoryBase repo,
            CompareProcessor compareProcessor, SummaryFactory summaryFactory)
            : base(repo, compareProcessor, summaryFactory)
        {
        }

        protected override bool IsMatch(vinventory inv, v_sku_list sku)
        {
            var val = CompareProcessor.GetCompareVal(inv);
            if (!val.IsDateTime())
            {
                return false;
            }
            // The value is positive while the date lies ahead and negative once it has passed, so
            // a date due in 36 hours gives 1.5 and a date one day gone gives -1. The value is
            // passed to IsMatch as text.
            var totalDays = (val.ToDateTime().Value - DateTime.Now).TotalDays;
            return CompareProcessor.IsMatch(totalDays.ToString(), CompareProcessor.GetThresholdVal(sku));
        }
    }
}
