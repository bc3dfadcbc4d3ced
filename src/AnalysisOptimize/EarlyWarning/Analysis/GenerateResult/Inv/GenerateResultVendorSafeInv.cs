/*
 * Flags stock against safety levels set per sku and vendor. PrepareSkuInfos also loads the
 * sku_related_vendor rows for the condition's sku ids, grouped by owner, sku and vendor. IsMatch
 * hands a stock row and its group to CompareProcessor.IsMatchBySouceData.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Compare;
using SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.Summary;
using SCM.WMS7.Service.Common;
using System.Linq;

namespace SCM.WMS7.Service.AnalysisOptimize.EarlyWarning.Analysis.GenerateResult.Inv
{
    /// <summary>
    /// 预警-库存
    /// </summary>
    public class GenerateResultVendorSafeInv : GenerateResultInvBase
    {
        private CrudRepositoryBase repo;
        private Dictionary<string, List<sku_related_vendor>> skuVendors;
        public GenerateResultVendorSafeInv(CrudRepositoryBase repo, CompareProcessor compareProcessor,
            SummaryFactory summaryFactory)
            : base(repo, compareProcessor, summaryFactory)
        {
            this.repo = repo;
        }

        /// <summary>
        /// Drops the base's INV_QTY above zero condition, so rows with no stock are still compared.
        /// </summary>
        protected override void AppendConditions(List<ConditionItem> conditions)
        {
        }

        protected override void PrepareSkuInfos(List<string> skuIds)
        {
            base.PrepareSkuInfos(skuIds);
            // Grouping keeps duplicates together: two relation rows for one owner, sku and vendor
            // end up in one list instead of making ToDictionary throw.
            skuVendors = repo.GetByQuery<sku_related_vendor>(x => skuIds.Contains(x.SKU_ID), true, true)
                .GroupBy(x => CommonMethod.GenerateUniqueKey(x.OWNER_ID, x.SKU_ID, x.VENDOR_ID))
                .ToDictionary(x => x.Key, x => x.ToList());
        }

        protected override bool IsMatch(vinventory inv, v_sku_list sku)
        {
            var skuVendor = skuVendors.GetValueOrDefault(CommonMethod.GenerateUniqueKey(inv.OWNER_ID, inv.SKU_ID, inv.VENDOR_ID));
            // Stock whose vendor has no relation row for the sku is never flagged.
            if (skuVendor == null)
            {
                return false;
            }
            return CompareProcessor.IsMatchBySouceData(inv, skuVendor);
        }
    }
}
