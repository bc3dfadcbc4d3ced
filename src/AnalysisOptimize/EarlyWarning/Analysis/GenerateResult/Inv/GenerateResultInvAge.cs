/*
 * Flags stock by age, by matching the days elapsed since the compared date against the sku's
 * threshold.
 */
using System;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv
{
    /// <summary>
    /// 预警-库存货龄
    /// </summary>
    public class GenerateResultInvAge : GenerateResultInvBase
    {
        public GenerateResultInvAge(CrudRepositoryBase repo, CompareProcessor compareProcessor,
            SummaryFactory summaryFactory)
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
            // This reverses the expiry generator by taking now minus the date. A date 30 days and
            // 12 hours back gives 30.5, and a future date gives a negative age. Rows whose value
            // is not a date never match.
            var totalDays = (DateTime.Now - val.ToDateTime().Value).TotalDays;
            return CompareProcessor.IsMatch(totalDays.ToString(), CompareProcessor.GetThresholdVal(sku));
        }
    }
}
