/*
 * Turns a wave's per-customer distribution lines into stockup details, SKU by SKU, and supplies
 * the checks and the recalculation used around that step. GenerateStockupDetails loads constraint
 * details for the configured replenishment rules into shared state, caches location data,
 * optionally narrows each SKU's inventory, then feeds every customer line of the SKU through a
 * fresh processor chain from BuildProcessors. The list those processors receive as their details
 * collection is what it returns. The check methods throw BusinessException when nothing can be
 * stocked up, and CalcValidOtherStockupDetails lowers existing stockup quantities by what pick
 * details already hold.
 */
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.Commands;
using Quantum.Framework.DataAccess;
using Quantum.FrameWorkCore.EFCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.ReflectionEx;
using Quantum.FrameWorkCore.Repository;
using Quantum.FrameWorkCore.UtilExs;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Contract.WMS7.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api.Reception;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 指定货品-没有拣货单储位一致性-备货(针对 多储位 针对任意可用批次库存 - 先做 精确匹配 满足一个订单的情况)
    /// 包装备货：散件拣货位满足越多散件订单，加装散件拣货位
    /// 散件拣货位满足散件订单达到散件订单数的50%的时候，加装散件拣货位，达到拆零库存备货
    /// 使用散件拣货位装备越多次数越多，多储位的情况
    /// </summary>
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// SKUs with no customer order details in lotGroupInfo, or with no inventory after the
        /// optional check, are skipped and add nothing. The returned list is additonalStockups,
        /// which every processor chain gets through BuildProcessors; shippingStockupDetails is a
        /// separate list created anew for each SKU.
        /// </summary>
        List<shipping_stockup_detail> GenerateStockupDetails(List<WaveOrderStockupDetail> detailsByCustomer,
            Dictionary<string, List<sku_replenishment>> skuReps, LotGroupInfo lotGroupInfo, List<ReplenishmentPreViewRequestDTO> exceedStockupDetails)
        {
            // Flattens the replenishment rules of all SKUs so constraint IDs and locations are
            // gathered in one pass.
            var skuRepls = skuReps.SelectMany(s => s.Value).ToArray();
            var constrainIds = skuRepls.Select(n => n.CONSTRAINT_ID).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();

            // Both branches assign constrainDetails, so after this it holds a list for the current
            // rules; with no constraint IDs the database is not queried.
            if (constrainIds.Count > 0)
            {
                constrainDetails = repo.GetByQuery<constraints_detail>(q => constrainIds.Contains(q.CONSTRAINT_ID)).ToList() ;
            }
            else
            {
                constrainDetails = new List<constraints_detail>();
            }

            var skuInvs = lotGroupInfo.SkuInvs;

            // Inventory locations joined with rule locations, duplicates dropped: inventory at A
            // and B plus rules at B and C gives A, B, C.
            var locGroups = skuInvs.SelectMany(n => n.Value).Select(n => n.LOC).Distinct().ToList();
            locGroups = locGroups.Union(skuRepls.Select(n => n.LOC).Distinct()).ToList();

            var cacheloc = unity.Resolve<CacheLocationData>();

            // CacheLocInfo gets the same location list right before the cache is read for it.
            CacheLocInfo(locGroups);
            var locInfos = cacheloc.Getlocationlist(locGroups);

            // Only storage-usage locations; their codes are later passed to the inventory check
            // alongside piece and case-piece locations.
            var unFilterLocGroups = locInfos.Where(n => n.LOC_USAGE_SC == "StorageLoc").ToList();

            List<shipping_stockup_detail> additonalStockups = new List<shipping_stockup_detail>();
            var skuLoops = detailsByCustomer.GroupBy(n => n.SKU_ID);

            var groupSkuCustomerOrderDetails = lotGroupInfo.SkuCustomerOrderDetails;
            foreach (var g in skuLoops)
            {
                var skuId = g.Key;

                if (groupSkuCustomerOrderDetails.ContainsKey(skuId))
                {
                    List<vinventory> itemInvs = null;
                    if (skuInvs.ContainsKey(skuId))
                    {
                        itemInvs = skuInvs[skuId];

                        // Only template order "20" runs the check, with the SKU's total
                        // DISTRIBUTE_QTY, the first line's pack, the location codes by usage and
                        // the SKU's sort entry; a null DISTRIBUTE_QTY or a SKU missing from
                        // SkuStockUPSort throws.
                        if (Template.STORE_STOCKUP_ORDER == "20")
                        {
                            //检查库存
                            itemInvs = CheckInvStocupOrder(itemInvs, g.Sum(n => n.DISTRIBUTE_QTY.Value), g.First().PACK_ID, locInfos.FindAll(n => n.LOC_USAGE_SC == "PieceLoc").Select(n => n.LOC).ToList(), locInfos.FindAll(n => n.LOC_USAGE_SC == "CasePieceLoc").Select(n => n.LOC).ToList(), unFilterLocGroups.Select(n => n.LOC).ToList(), lotGroupInfo.SkuStockUPSort[skuId]);
                        }
                    }

                    // Covers both a SKU absent from the inventory map and a check that leaves no
                    // rows.
                    if (itemInvs == null || itemInvs.Count < 1)
                    {
                        continue;
                    }

                    var strategyFilter = new Dictionary<string, List<shipping_stockup_detail>>();
                    var shippingStockupDetails = new List<shipping_stockup_detail>();
                    // A new chain and a new strategyFilter per SKU, so filter state from one SKU
                    // never reaches the next.
                    var processors = this.BuildProcessors(repo, Template, service.StockupRuleTrackFilters.Select(n => n.FIELD_ID).ToList(), lineIdMap, additonalStockups, FilterPicLocation, uncompletedRepenishmentInvs, exceedStockupDetails, unity, service.StockupRule);

                    // InitSameSku must run before any Build so every processor of this SKU shares
                    // the same strategyFilter.
                    foreach (var ow in processors)
                    {
                        ow.InitSameSku(strategyFilter);
                    }

                    foreach (var item in g)
                    {
                        List<v_shipping_detail_list> orderLines;
                        // A customer without order lines for this SKU still goes through the
                        // processors, with an empty list.
                        if (lotGroupInfo.SkuCustomerOrderDetails[skuId].ContainsKey(item.CUSTOMER_ID))
                        {
                            orderLines = lotGroupInfo.SkuCustomerOrderDetails[skuId][item.CUSTOMER_ID];
                        }
                        else
                        {
                            orderLines = new List<v_shipping_detail_list>();
                        }

                        // Every processor sees the same itemInvs and shippingStockupDetails, so
                        // changes an earlier processor makes to them are visible to later ones;
                        // the builder's order matters.
                        foreach (var pp in processors)
                        {
                            pp.Build(item, orderLines, itemInvs, shippingStockupDetails);
                        }
                    }
                }               
            }

            return additonalStockups;
        }

        /// <summary>
        /// 与<see cref="ShippingWaveStockupProcessorBuilder.Build(CrudRepositoryBase, wave_template, List{string}, Dictionary{string, decimal}, List{shipping_stockup_detail}, Func{List{v_shipping_detail_list}, string, List{string}}, List{vinventory}, List{ReplenishmentPreViewRequestDTO}, IWmsWorkContext, stockup_rule)"/>区别是方法中包括包装层级备货
        /// </summary>
        /// <param name="details">备货明细</param>
        protected virtual List<ShippingWaveStockupAbstractProcessor> BuildProcessors(CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap, List<shipping_stockup_detail> details, Func<List<v_shipping_detail_list>, string, List<string>> func, List<vinventory> uncompletedRepenishmentInvs, List<ReplenishmentPreViewRequestDTO> exceedStockupDetails, IWmsWorkContext unity, stockup_rule stockupRule)
        {
            // Virtual so a derived strategy can supply another processor chain; this default
            // returns the builder's chain as is.
            return ShippingWaveStockupProcessorBuilder.Build(repo, template, trackFields, lineIdMap, details, func, uncompletedRepenishmentInvs, exceedStockupDetails, this.unity, service.StockupRule);
        }

        /// <summary>
        /// 获取未完成的补货单
        /// </summary>
        private List<replenishment> GetUnConfirmReplenishments(List<string> allSkuIds)
        {
            var ownerId = Owner.OWNER_ID;

            // Statuses that count as unfinished, compared by enum name because
            // REPLENISHMENT_STATUS_SC holds strings.
            var replenishmentStatus = new string[]
            {
                ReplenishmentStatus.NewAllocated.ToString(),
                ReplenishmentStatus.New.ToString(),
                ReplenishmentStatus.Get.ToString(),
                 ReplenishmentStatus.Assign.ToString()
            };

            // Restricted to the current owner and the given SKUs.
            return repo.GetByQuery<replenishment>(n => replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == ownerId && allSkuIds.Contains(n.SKU_ID), true, true);
        }

        /// <summary>
        /// 检查配置的补货信息
        /// 如果配置了补货 配置的策略是否正确
        /// 如果没有配置检查有没有库存 如果有再报错
        /// </summary>
        /// <exception cref="BusinessException"></exception>
        private void CheckSkuReplenishment(Dictionary<string, List<sku_replenishment>> skuReps, List<string> skuIds, List<WaveOrderStockupDetail> detailsByCustomer, Dictionary<string, SkuInv> skuInvSummarys)
        {
            //需要检查
            if ("Y".Equals(this.Template.IS_CHECK_REPLENISHMENT))
            {
                // A SKU whose rule list is null or empty counts as not configured.
                var notConfig = skuReps.Where(n => n.Value == null || n.Value.Count == 0).Select(n => n.Key).ToList();

                // Fails at once only when the unconfigured count equals the SKU count: 3 SKUs with
                // 3 empty gives an error listing all three; 2 of 3 goes on to the per-SKU stock
                // check.
                if (notConfig.Count == skuIds.Count)
                {
                    throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_000001"), string.Join(",", notConfig))));
                }

                //只有没有配置这个的货品才会检查库存
                foreach (var n in notConfig)
                {
                    // An unconfigured SKU fails only when its summary shows available stock above
                    // zero; a null available quantity counts as zero and a SKU with no summary
                    // passes.
                    if (skuInvSummarys.ContainsKey(n))
                    {
                        if (skuInvSummarys[n].AVAILABLE_QTY.GetValueOrDefault() > 0)
                        {
                            throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_000001"), n)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检查该SKU是否有对应的订单明细 如果没有就抛异常
        /// </summary>
        private void CheckOrderDetail(List<v_shipping_detail_list> orderDetails)
        {
            //有库存 没有可以备货的工作
            if (orderDetails == null || orderDetails.Count == 0)
            {
                throw new BusinessException(C.R("没有可备货订单明细"));
            }
        }

        /// <summary>
        /// 检查是否有可备货明细
        /// </summary>
        private void CheckDistributeInv(List<WaveOrderStockupDetail> distributeDetails)
        {
            if (distributeDetails == null || distributeDetails.Count == 0)
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000002"));
            }
        }

        /// <summary>
        /// 重新计算 完善非这次加入的备货明细
        /// </summary>
        /// <param name="otherStockupInfo"></param>
        public void CalcValidOtherStockupDetails(List<shipping_stockup_detail> otherStockupInfo)
        {
            // An empty list returns without querying.
            if (otherStockupInfo.Count > 0)
            {
                var osiids = otherStockupInfo.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

                var osilineids = otherStockupInfo.Select(s => s.ORDER_LINE_ID).Distinct().ToList();

                // Orders and line IDs are matched independently, so rows can pair one detail's
                // order with another's line; the per-detail filter below narrows to the exact
                // order, line and location.
                var osuPicks = repo.GetByQuery<shipping_pick_detail>(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID));

                if (osuPicks.Count > 0)
                {
                    foreach (var osiitem in otherStockupInfo)
                    {
                        // Per order line and location, sums allocated, picked and shipped
                        // quantities. A null quantity in a row counts as zero, so the row's other
                        // quantities still add up. Example: allocated 2,
                        // picked 3, shipped 1 gives 6 against that detail.
                        var stockPickup = osuPicks.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID && w.LOC == osiitem.LOC).Sum(n => ((n.ALLOCATED_QTY ?? 0) + (n.PICKED_QTY ?? 0)) + (n.SHIPPED_QTY ?? 0));

                        if (stockPickup != null)
                        {
                            // Clamps at zero: stockup 5 with pickup 6 gives 0, with pickup 2 gives
                            // 3, and equal amounts also give 0.
                            if (stockPickup > osiitem.STOCKUP_QTY)
                            {
                                osiitem.STOCKUP_QTY = 0;
                            }
                            else
                            {
                                osiitem.STOCKUP_QTY -= stockPickup;
                            }
                        }
                    }
                }
            }
        }
    }
}
