/*
 * Allocates each SKU's available stock across customer order lines with a configured distribution
 * rule, then builds the stockup details for a wave. DistributeByRule registers the rule on the
 * shared ruleService, and may also total demand from the order pool. It then asks the rule to
 * split stock per SKU and copies each split back onto the order lines. CreateStockupDetails
 * handles only the pick-and-distribute mode: it checks the SKUs' replenishment settings, generates
 * the details and stores them in the stockupDetails field. FilterPicLocation passes pick-location
 * filtering to the shared service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Common.BaseType.MethodResult;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Filters;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Outbound;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Contract.WMS7.ValueType;
using SCM.WMS7.DTO.Inbound;
using SCM.WMS7.Contract.IService;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// Returns only the lines that received a positive DISTRIBUTE_QTY. RegisterRule must run
        /// first, because ruleService.Detail and CalcDistributeQty depend on the registered rule.
        /// </summary>
        private List<WaveOrderStockupDetail> DistributeByRule(string distriRuleId, Dictionary<string, SkuInv> skuInvs, List<WaveOrderStockupDetail> detailGroupCustomer)
        {
            List<WaveOrderStockupDetail> result = new List<WaveOrderStockupDetail>();
            //  所使用的配货规则
            ruleService.RegisterRule(distriRuleId);

            //  已经分配过的订单缺货明细
            List<SkuUsed> skuUses = null;
            // The loop below is driven by these inventory keys, so SKUs that appear only in
            // detailGroupCustomer are never distributed.
            var skuIds = skuInvs.Keys.ToList();
            if ("Y".Equals(ruleService.Detail.IS_CONTAINS_ORDERPOOL))
            {
                // Pool demand counts only lines not yet in a wave, not manually stocked up, and
                // still short of their original quantity. It is grouped by customer and SKU, so
                // one SKU can yield several entries and all of them are summed below.
                skuUses = repo.GetQueryableByQuery<v_shipping_detail_list>(n => n.OWNER_ID == this.Owner.OWNER_ID && skuIds.Contains(n.SKU_ID) && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.IS_WAVE == "N" && n.IS_MANUAL_STOCKUP == "N" && n.ORIGINAL_QTY > n.STOCKUP_QTY, false)
                    .GroupBy(n => new
                    {
                        n.CUSTOMER_ID,
                        n.SKU_ID
                    })
                    .Select(n => new SkuUsed
                    {
                        SKU_ID = n.Key.SKU_ID,
                        ORIGINAL_QTY = n.Sum(m => m.ORIGINAL_QTY),
                        STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY),
                        DISTRIBUTED_QTY = n.Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY)     // 还没产生波次的, 已分配的即可认作已分配
                    })
                    .ToList();
            }
            // Grouping by SKU lets each SKU's lines be split together against that SKU's single
            // stock figure.
            var detailDics = detailGroupCustomer.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            foreach (var skuId in skuIds)
            {
                if (!detailDics.ContainsKey(skuId))
                {
                    continue;
                }
                List<WaveOrderStockupDetail> ds = detailDics[skuId];
                if (!skuInvs.ContainsKey(skuId))
                {
                    continue;
                }
                SkuInv sku = skuInvs[skuId];
                //  同时计算订单池所需数量
                //  建议分配数量为原始数量减去已分配数量
                decimal? orderQty = ds.Sum(s => s.ORIGINAL_QTY - s.DISTRIBUTED_QTY);
                // Order-pool demand is added only when the rule includes the pool and the query
                // returned rows; otherwise ORDERPOOL_QTY is left unchanged.
                if (skuUses != null && skuUses.Count > 0)
                {
                    //  加上订单池已占用的数量
                    SkuUsed used = skuUses.FirstOrDefault(n => n.SKU_ID == skuId);
                    if (used != null)
                    {
                        // Sums the still-open quantity of every customer entry for the SKU. For
                        // example, entries with stockup 10/distributed 4 and 3/5 give 6 + 0 = 6.
                        decimal stockupQty = skuUses.Where(n => n.SKU_ID == skuId).Sum(n => GetValidStockupQty(n.STOCKUP_QTY, n.DISTRIBUTED_QTY));
                        orderQty = orderQty + stockupQty;
                        // Every line of the SKU gets the same SKU-wide total added, not its own
                        // share.
                        ds.ForEach(s => s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty));
                    }
                    else
                    {
                        // A SKU with no pool rows still records its own outstanding demand as
                        // order-pool quantity.
                        ds.ForEach(s => s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty));
                    }
                }

                // The order-pool quantity is recorded before this check, so lines of out-of-stock
                // SKUs carry it but are left out of the result.
                if ((sku.AVAILABLE_QTY ?? 0) <= 0)
                {
                    continue;
                }
                // Keying by the detail object lets each calculated quantity be written back to the
                // exact line it came from.
                var dds = ds.ToDictionary(n => n, n => new DistributeDetailQueryDTO()
                {
                    WAVE_ID = n.WAVE_ID,
                    ORDER_QTY = n.ORIGINAL_QTY ?? 0,
                    DISTRIBUTED_QTY = n.DISTRIBUTED_QTY ?? 0,
                    OWNER_ID = n.OWNER_ID,
                    SKU_OWNER_ID = n.SKU_OWNER_ID,
                    SKU_ID = n.SKU_ID,
                    ORDER_DATE = n.ORDER_DATE,
                    PACK_ID = n.PACK_ID,
                    UOM_ID = n.UOM_ID,
                    ORDER_PRIOR = n.ORDER_PRIOR,
                    SKU_NAME = n.SKU_NAME,
                    CUSTOMER_ID = n.CUSTOMER_ID,
                    CUSTOMER_NAME = n.CUSTOMER_NAME
                });
                // 设定按单位分配
                ruleService.SetDistributeByUom(true);
                decimal availableQty = CommonMethod.GetDecValue(sku.AVAILABLE_QTY);
                // The rule fills DISTRIBUTE_QTY on these DTOs, which the loop below reads back.
                ruleService.CalcDistributeQty(availableQty, dds.Values.ToList(), "3");
                // Temporary distribution data is saved through the shared unit of work after each
                // SKU.
                ruleService.Strategy.SaveDistributeTemporaryData(unitofWorkWrap);
                foreach (var keyValue in dds)
                {
                    keyValue.Key.DISTRIBUTE_QTY = keyValue.Value.DISTRIBUTE_QTY;
                }
                // Lines that got nothing are dropped, so the result can be shorter than the input.
                result.AddRange(ds.Where(n => n.DISTRIBUTE_QTY > 0));
            }
            return result;
        }

        /// <summary> 从订单池中减去能发货的订单</summary>
        private decimal GetValidStockupQty(decimal? stockupQty, decimal? distributedQty)
        {
            // A null on either side gives 0, and a negative gap is clamped to 0; for example 3 - 5
            // gives 0.
            decimal r = (stockupQty - distributedQty) ?? 0;   // 可分配数量
            return r > 0 ? r : 0;
        }

        /// <summary>
        /// Uses the operation mode set on the wave template.
        /// </summary>
        private void CreateStockupDetails(List<WaveOrderStockupDetail> detailsByCustomer, LotGroupInfo lotGroupInfo, List<ReplenishmentPreViewRequestDTO> exceedStockupDetails)
        {
            CreateStockupDetails(detailsByCustomer, Template.WAVE_OPERATION_MODE, lotGroupInfo, exceedStockupDetails);
        }

        private void CreateStockupDetails(List<WaveOrderStockupDetail> detailsByCustomer, string operationMode, LotGroupInfo lotGroupInfo, List<ReplenishmentPreViewRequestDTO> exceedStockupDetails)
        {
            // The mode is compared case-insensitively; any other value, null included, reaches the
            // exception.
            if ("PICKANDDISTRIBUTION".Equals(operationMode, StringComparison.OrdinalIgnoreCase))
            {
                List<string> skuIds = lotGroupInfo.SkuIds;
                Dictionary<string, List<sku_replenishment>> skuReplenishments = ownerInfo.GetSkuReplenishments(SkuOwnerId, skuIds.ToArray());
                // Replenishment settings are checked before any details are generated, so a failed
                // check stops the creation.
                CheckSkuReplenishment(skuReplenishments, skuIds, detailsByCustomer, lotGroupInfo.SkuInvSummarys);
                List<shipping_stockup_detail> stockupDetails = GenerateStockupDetails(detailsByCustomer, skuReplenishments, lotGroupInfo, exceedStockupDetails);
                // Replaces the stored details instead of appending to them.
                this.stockupDetails = stockupDetails;
                return;
            }
            throw new BusinessException("不支持先拣后拨");
        }
        /// <summary> 过滤不符合拣货位 </summary>
        private List<string> FilterPicLocation(List<v_shipping_detail_list> detail, string skuId)
        {
            // Filtering uses the constraint details together with the replenishment setup of the
            // given SKU under SkuOwnerId.
            return service.FilterPicLocation(detail, constrainDetails, ownerInfo.GetSkuReplenishment(SkuOwnerId, skuId));
        }
    }
}
