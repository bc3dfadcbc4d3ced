/*
 * Flags stock against per-sku safety levels by handing each summarised row and its sku row to
 * CompareProcessor.IsMatchBySouceData, with no date arithmetic.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv
{
    /// <summary>
    /// 预警-库存-不看sku包装
    /// </summary>
    public class GenerateResultSkuSafeInv : GenerateResultInvBase
    {
        public GenerateResultSkuSafeInv(CrudRepositoryBase repo, CompareProcessor compareProcessor,
            SummaryFactory summaryFactory)
            : base(repo, compareProcessor, summaryFactory)
        {
        }

        /// <summary>
        /// Leaves out the base's INV_QTY above zero condition, so rows with zero or less stock are
        /// still queried, summed and compared.
        /// </summary>
        protected override void AppendConditions(List<ConditionItem> conditions)
        {
        }

        protected override bool IsMatch(vinventory inv, v_sku_list sku)
        {
            return CompareProcessor.IsMatchBySouceData(inv, sku);
        }
    }
}
