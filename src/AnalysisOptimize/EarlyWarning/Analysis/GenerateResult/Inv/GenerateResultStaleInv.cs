/*
 * Flags stock that has not shipped for longer than the sku's threshold. PrepareSkuInfos also reads
 * the shipping history for the condition's sku ids and keeps the latest shipped date per owner and
 * sku. IsMatch then measures the days since that date. Stock with no shipping history is never
 * flagged.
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
    /// 预警-库存滞留
    /// </summary>
    public class GenerateResultStaleInv : GenerateResultInvBase
    {
        private CrudRepositoryBase repo;
        /// <summary>
        /// Holds one shipping history row per owner and sku key, carrying the latest SHIPPED_DATE
        /// seen for that key.
        /// </summary>
        private Dictionary<string, shipping_detail_history> skuLastSdhs;
        public GenerateResultStaleInv(CrudRepositoryBase repo, CompareProcessor compareProcessor,
            SummaryFactory summaryFactory)
            : base(repo, compareProcessor, summaryFactory)
        {
            this.repo = repo;
        }

        protected override void PrepareSkuInfos(List<string> skuIds)
        {
            base.PrepareSkuInfos(skuIds);
            skuLastSdhs = new Dictionary<string, shipping_detail_history>();
            foreach (var sdh in repo.GetQueryableByQuery <shipping_detail_history >(x => skuIds.Contains(x.SKU_ID),true))
            {
                var key = CommonMethod.GenerateUniqueKey(sdh.OWNER_ID, sdh.SKU_ID);
                var skuLastSdh = skuLastSdhs.GetValueOrDefault(key);
                if (skuLastSdh == null)
                {
                    // The first row seen for a key becomes the holder, and later rows only raise
                    // its SHIPPED_DATE. Rows shipped 9, 3 and 5 days ago leave the holder with the
                    // date from 3 days ago, while its other fields still come from the first row.
                    skuLastSdhs.Add(key, sdh);
                    continue;
                }
                if (sdh.SHIPPED_DATE > skuLastSdh.SHIPPED_DATE)
                {
                    skuLastSdh.SHIPPED_DATE = sdh.SHIPPED_DATE;
                }
            }
        }

        protected override bool IsMatch(vinventory inv, v_sku_list sku)
        {
            var skuLastSdh = skuLastSdhs.GetValueOrDefault(CommonMethod.GenerateUniqueKey(inv.OWNER_ID, inv.SKU_ID));
            if (skuLastSdh == null)
            {
                return false;
            }

            var val = CompareProcessor.GetCompareVal(skuLastSdh);
            if (!val.IsDateTime())
            {
                return false;
            }
            // Gives the days since the last shipment, so a last shipment 45.25 days ago yields
            // 45.25.
            var totalDays = (DateTime.Now - val.ToDateTime().Value).TotalDays;
            return CompareProcessor.IsMatch(totalDays.ToString(), CompareProcessor.GetThresholdVal(sku));
        }
    }
}
