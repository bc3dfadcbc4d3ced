/*
 * Distributes a lot group's stock to its customer-grouped order lines. DistributeByCustomer builds
 * the customer summary and loads and merges inventory. It records each inventory row's starting
 * free quantity and totals free stock per SKU. Then it either fills lines in order by pick unit,
 * or checks and applies the owner's distribution rule and merges the result per customer and SKU.
 * The lot group object is shared state: SkuInvs, SkuStockUPSort, SkuInvOrgQty and SkuInvSummarys
 * are all set on it here.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Core.Extentions;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Request;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        private List<WaveOrderStockupDetail> DistributeByCustomer(LotGroupInfo lotGroupInfo)
        {
            var skuOrderDetails = lotGroupInfo.SkuOrderDetails;
            // Null when the group has no lot value.
            var post = lotGroupInfo.LotValue?.Lot;
            var detailGroupCustomer = this.GetSummaryDetailGroupCustomer(skuOrderDetails, ref lotGroupInfo);
            lotGroupInfo.SkuInvs = GetAllInvs(detailGroupCustomer, Owner, skuOrderDetails, post,lotGroupInfo);
            // The sort is built from the unmerged rows, so it must run before MergeInvs replaces
            // SkuInvs.
            if(Template.STORE_STOCKUP_ORDER == "20") lotGroupInfo.SkuStockUPSort = InitSkuStocupSort(lotGroupInfo.SkuInvs);
            lotGroupInfo.SkuInvs = MergeInvs(lotGroupInfo.SkuInvs);
            // Snapshot of each row's free quantity before distribution, with null counted as 0.
            lotGroupInfo.SkuInvOrgQty = new List<KeyValuePair<vinventory, decimal>>();
            foreach (var skuInv in lotGroupInfo.SkuInvs)
            {
                foreach (var vinventory in skuInv.Value)
                    lotGroupInfo.SkuInvOrgQty.Add(new KeyValuePair<vinventory, decimal>(vinventory, vinventory.AVAILABLE_QTY??0));
            }

            // Per-SKU total; Sum skips null quantities, so a SKU whose rows are all null gets 0.
            lotGroupInfo.SkuInvSummarys = lotGroupInfo.SkuInvs.ToDictionary(n => n.Key, n=>new SkuInv
            {
                SKU_ID = n.Key, AVAILABLE_QTY = n.Value.Sum(m=>m.AVAILABLE_QTY).GetValueOrDefault()
            });
            if (IsDistributeByPickUnit)
            {
                // This path returns without the rule check or the per-customer merge.
                return this.DistributeByPickUnit(detailGroupCustomer,lotGroupInfo.SkuInvSummarys);
            }

            var ruleId = this.GetDistributeRuleId(Owner);
            CheckDistributeRule(ruleId);
            this.CheckOrderDetailAndInv(detailGroupCustomer,lotGroupInfo.SkuInvSummarys);
            var result = DistributeByRule(ruleId, lotGroupInfo.SkuInvSummarys, detailGroupCustomer);
            result = this.MergeDetails(result);
            return result;
        }

        /// <summary>
        /// Distribution when the template sets a pick unit (no distribution rule): each SKU's free
        /// stock goes to its lines in order, each line up to what it still needs.
        /// </summary>
        private List<WaveOrderStockupDetail> DistributeByPickUnit(List<WaveOrderStockupDetail> detailGroupCustomer, Dictionary<string, SkuInv> skuInvSummarys)
        {
            var result = new List<WaveOrderStockupDetail>();
            foreach (var group in detailGroupCustomer.GroupBy(n => n.SKU_ID))
            {
                // A SKU with no stock entry starts at 0, so none of its lines are returned.
                var availableQty = skuInvSummarys.ContainsKey(group.Key) ? skuInvSummarys[group.Key].AVAILABLE_QTY.GetValueOrDefault() : 0;
                foreach (var detail in group)
                {
                    var needQty = detail.ORIGINAL_QTY.GetValueOrDefault() - detail.DISTRIBUTED_QTY.GetValueOrDefault();
                    // Example: with 10 free and lines needing 6 and 7, they get 6 and then 4, and
                    // a third line gets 0 and is dropped. Max keeps a line with negative need at
                    // 0.
                    detail.DISTRIBUTE_QTY = Math.Max(0, Math.Min(needQty, availableQty));
                    availableQty -= detail.DISTRIBUTE_QTY.GetValueOrDefault();
                    if (detail.DISTRIBUTE_QTY > 0)
                    {
                        result.Add(detail);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Empty hook, run only before rule distribution.
        /// </summary>
        protected virtual void CheckOrderDetailAndInv(List<WaveOrderStockupDetail> detailGroupCustomer, Dictionary<string, SkuInv> skuInvSummarys)
        {

        }

        private List<WaveOrderStockupDetail> MergeDetails(List<WaveOrderStockupDetail> details)
        {
            // Distribution by UOM keeps lines separate.
            if (IsDistributeByUom) return details;
            return details.GroupBy(n=>new{n.CUSTOMER_ID,n.SKU_ID}).Select(n =>
            {
                // The first line of each group is changed in place and kept. Sums skip nulls, and
                // the unit is cleared because the merged lines may differ in unit.
                var first = n.First();
                first.ORIGINAL_QTY = n.Sum(m => m.ORIGINAL_QTY);
                first.DISTRIBUTE_QTY = n.Sum(m => m.DISTRIBUTE_QTY);
                first.DISTRIBUTED_QTY = n.Sum(m => m.DISTRIBUTED_QTY);
                first.UOM_ID = null;
                return first;
            }).ToList();
        }
    }
}
