/*
 * Scores each ABC analysis detail row with a weighted percentage built from pick frequency,
 * shipped quantity, IK, replenishment frequency and inventory rotation shares. SetParam must run
 * before Analysis, because Analysis reads the stored analysis order's totals and dates and the
 * rule's weights. Analysis first fills INVENTORY_ROTATION_PERCENT from summed vinventory
 * quantities, fetched in batches of 1000 rows, and then computes each row's shares and their
 * weighted sum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService.ABCAnalysisService;

namespace SCM.WMS7.Service.Inv.ABCAnalysisProvide
{
    /// <summary>
    /// 根据转地次数定义ABC
    /// </summary>
    public class AnlysisByRotationService : IABCAnalysisAnalysisService
    {
        IWmsWorkContext unity;
        CrudRepositoryBase repo;
        private abc_analysis order;
        private abc_rule rule;
        private abc_rule_detail[] ruleDetails;

        public AnlysisByRotationService(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        public void SetParam(abc_analysis order, abc_rule rule, abc_rule_detail[] ruleDetails)
        {
            this.order = order;
            this.rule = rule;
            this.ruleDetails = ruleDetails;
        }
        /// <summary>
        /// Each share is floored to two decimals: a PICK_FREQUENCY of 3 against a total of 7 gives
        /// 30000/7 = 4285.71, which floors to 4285 and becomes 42.85. A zero or null total yields 0
        /// instead of dividing. The weighted value multiplies each share by its rule weight, sums,
        /// floors and divides by 100: 42.85 at weight 60 plus 20 at weight 40 gives 2571 + 800 =
        /// 3371, so 33.71.
        /// </summary>
        public void Analysis(List<abc_analysis_detail> details)
        {
            // Rotation must be filled first because the weighting reads
            // INVENTORY_ROTATION_PERCENT; rows the rotation step skips keep their prior value, and
            // a null counts as 0.
            CalcInventoryRotationPercent(details);
            foreach (var d in details)
            {
                //拣货频次百分比
                d.PICK_FREQUENCY_PERCENT = order.TOTAL_PICK_FREQUENCY > 0 ? Math.Floor((d.PICK_FREQUENCY ?? 0) * 10000 / (order.TOTAL_PICK_FREQUENCY ?? 0)) / 100 : 0;
                //出货数量百分比
                d.SHIPPED_QTY_PERCENT = order.TOTAL_SHIPPED_QTY > 0 ? Math.Floor((d.SHIPPED_QTY ?? 0) * 10000 / (order.TOTAL_SHIPPED_QTY ?? 0)) / 100 : 0;
                //IK百分比
                d.IK_PERCENT = order.TOTAL_IK > 0 ? Math.Floor((d.IK ?? 0) * 10000 / (order.TOTAL_IK ?? 0)) / 100 : 0;
                //补货频次百分比
                d.REP_FREQUENCY_PERCENT = order.TOTAL_REP_FREQUENCY > 0 ? Math.Floor((d.REP_FREQUENCY ?? 0) * 10000 / (order.TOTAL_REP_FREQUENCY ?? 0)) / 100 : 0;
                //加权百分比
                d.ABC_WEIGHTING = Math.Floor((d.PICK_FREQUENCY_PERCENT ?? 0) * (rule.ABC_PICK_FREQUENCY_WEIGHT ?? 0)
                 + (d.SHIPPED_QTY_PERCENT ?? 0) * (rule.ABC_SHIPPED_QTY_WEIGHT ?? 0)
                 + (d.INVENTORY_ROTATION_PERCENT ?? 0) * (rule.ABC_INVENTORY_ROTATION_WEIGHT ?? 0)
                 + (d.IK_PERCENT ?? 0) * (rule.ABC_SUBSCRIBE_COUNT_WEIGHT ?? 0)
                 + (d.REP_FREQUENCY_PERCENT ?? 0) * (rule.ABC_REPLENISH_FREQUENCY_WEIGHT ?? 0)) / 100;
            }
        }
        /// <summary>
        /// Values each SKU's opening, closing and in-period stock from vinventory, and sets a
        /// rotation percentage on rows whose SKU rule has a sale or PO price.
        /// </summary>
        private void CalcInventoryRotationPercent(List<abc_analysis_detail> details)
        {
            var cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            var batch = new BatchProcess<abc_analysis_detail>(details, 1000);

            while (!batch.IsProcessEnd)
            {
                var referenceDetails = batch.GetProcessData();
                // Each owner adds an owner-id condition and a SKU-list condition under an OrGroup
                // named from the owner id, so the queries cover only this batch's owner and SKU
                // pairs.
                var referenceOwnerGroup = referenceDetails.GroupBy(n => n.OWNER_ID);
                var qm = new List<ConditionItem>();
                foreach (var owner in referenceOwnerGroup)
                {
                    var ownerId = owner.Key;
                    var skus = owner.Select(n => n.SKU_ID).ToArray();
                    var or = "sku," + ownerId;
                    qm.Add(new ConditionItem() { OrGroup = or, Field = "OWNER_ID", Value = ownerId });
                    qm.Add(new ConditionItem() { OrGroup = or, Field = "SKU_ID", Method = QueryMethod.InList, Value = skus });
                }
                //当前日的货品库存信息
                var curQuery = new QueryModel();
                curQuery.Items.AddRange(qm);
                // Opening stock is stock received on or before the analysis start date.
                curQuery.Items.Add(new ConditionItem() { Field = "RECEIPT_DATE", Method = QueryMethod.LessThanOrEqual, Value = order.ABC_ANALYSIS_START_DATE });
                //分析结束日之后的库存信息
                var oldQuery = new QueryModel();
                oldQuery.Items.AddRange(qm);
                // Closing stock is stock received from the day after the analysis end date onward;
                // a null end date passes a null value.
                oldQuery.Items.Add(new ConditionItem() { Field = "RECEIPT_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = order.ABC_ANALYSIS_END_DATE?.AddDays(1) });

                //取ABC管理商品SKU库存信息查询条件
                var skuOwnerList = new QueryModel();
                skuOwnerList.Items.AddRange(qm);
                skuOwnerList.Items.Add(new ConditionItem() { Field = "RECEIPT_DATE", Method = QueryMethod.GreaterThanOrEqual, Value = order.ABC_ANALYSIS_START_DATE });
                // In-period stock spans the start date through the day after the end date,
                // inclusive at both ends.
                skuOwnerList.Items.Add(new ConditionItem() { Field = "RECEIPT_DATE", Method = QueryMethod.LessThanOrEqual, Value = order.ABC_ANALYSIS_END_DATE?.AddDays(1) });
                foreach (var skuOwner in referenceDetails.GroupBy(n => n.SKU_OWNER_ID))
                {
                    var skuContractOwnerId = skuOwner.Key;
                    var skus = skuOwner.Select(n => n.SKU_ID).ToArray();
                    // The cache is loaded with this batch's SKUs per SKU owner before GetSkuRule
                    // is called for them below.
                    cacheOwnerInfo.AddSkus(skuContractOwnerId, skus);
                }
                //查询库存信息
                var firstTotal = repo.GetQueryableByQuery<vinventory>().Where(curQuery, "").GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.SKU_OWNER_ID }).Select(n => new { n.Key.OWNER_ID, n.Key.SKU_ID, n.Key.SKU_OWNER_ID, INV_QTY = n.Sum(m => m.INV_QTY) }).ToArray();
                var finalTotal = repo.GetQueryableByQuery<vinventory>().Where(oldQuery, "").GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.SKU_OWNER_ID }).Select(n => new { n.Key.OWNER_ID, n.Key.SKU_ID, n.Key.SKU_OWNER_ID, INV_QTY = n.Sum(m => m.INV_QTY) }).ToArray();
                var history = repo.GetQueryableByQuery<vinventory>().Where(skuOwnerList, "").GroupBy(n => new { n.OWNER_ID, n.SKU_ID, n.SKU_OWNER_ID }).Select(n => new { n.Key.OWNER_ID, n.Key.SKU_ID, n.Key.SKU_OWNER_ID, INV_QTY = n.Sum(m => m.INV_QTY) }).ToArray();
                foreach (var d in referenceDetails)
                {
                    var skuRule = cacheOwnerInfo.GetSkuRule(d.SKU_OWNER_ID, d.SKU_ID);
                    if (skuRule != null)
                    {
                        d.ORIGINAL_SKU_ABC = skuRule.ABC;
                        // A SKU with neither price gets no rotation value, though ORIGINAL_SKU_ABC
                        // is still copied.
                        if ((skuRule.SALE_PRICE ?? 0) == 0 && (skuRule.PO_PRICE ?? 0) == 0)
                        {
                            continue;
                        }
                        // Opening and closing stock are valued at sale price, in-period stock at
                        // PO price.
                        var skuFirstTotal = (firstTotal.FirstOrDefault(n => n.OWNER_ID == d.OWNER_ID && n.SKU_ID == d.SKU_ID)?.INV_QTY ?? 0) * (skuRule.SALE_PRICE ?? 0);
                        var skuFinalTotal = (finalTotal.FirstOrDefault(n => n.OWNER_ID == d.OWNER_ID && n.SKU_ID == d.SKU_ID)?.INV_QTY ?? 0) * (skuRule.SALE_PRICE ?? 0);
                        var skuHistoryTotal = (history.FirstOrDefault(n => n.OWNER_ID == d.OWNER_ID && n.SKU_ID == d.SKU_ID)?.INV_QTY ?? 0) * (skuRule.PO_PRICE ?? 0);
                        // When both opening and closing values are zero, no percentage is set,
                        // which avoids a zero divisor in that case.
                        if (skuFirstTotal != 0 || skuFinalTotal != 0)
                        {
                            // Opening 100, in-period 50 and closing 50 give (100 + 50 - 50) * 2 *
                            // 10000 / 150 = 13333.33, floored to 13333 and stored as 133.33.
                            d.INVENTORY_ROTATION_PERCENT = Math.Floor((skuFirstTotal + skuHistoryTotal - skuFinalTotal) * 2 * 10000 / (skuFirstTotal + skuFinalTotal)) / 100;
                        }
                    }
                }
            }
        }
    }
}
