/*
 * Repacks selected stockup details onto total-pick pallets sized by each location group's main
 * container. This runs only when the template enables partial total picking with the
 * full-container constraint. Chosen details are removed from the list, grouped by location group
 * and placed in order on pallets that track used weight and volume. A detail that does not fit is
 * split into a part that fills the pallet and a remainder carried to a fresh pallet. The placed
 * details are appended back at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.CommonEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.Cache;
using System.Linq.Expressions;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 发运标准化计算
    /// 拣货容器装饰器
    /// </summary>
    public partial class ShippingStockupCalculateTotalPickDecorator : ShippingWaveStockupGenerateDecorator
    {
        public ShippingStockupCalculateTotalPickDecorator(IWmsWorkContext unity) : base(unity)
        {
            this._repo = unity.Resolve<CrudRepositoryBase>();
            this._unity = unity;
        }

        private CrudRepositoryBase _repo;
        private IWmsWorkContext _unity;
        /// <summary>
        /// 验证
        /// </summary>
        private bool IsValid => Template.IS_PART_ALL_PICK == "Y" && Template.LPN_TASK_CONSTRAINT == LpnTaskConstraint.主容器存在任务容器满载.Ordinal().ToString();

        /// <summary>
        /// 重写
        /// </summary>
        protected override List<shipping_stockup_detail> Decorator(List<shipping_stockup_detail> details)
        {
            if (!IsValid)
            {
                return details;
            }
            // Only details chosen by GetTotalPickStockupDetails are repacked. If none are chosen,
            // the list comes back unchanged.
            var totalPickStockupDetails = GetTotalPickStockupDetails(details);
            if (totalPickStockupDetails == null || !totalPickStockupDetails.Any())
            {
                return details;
            }
            // Collects every detail placed on a pallet, both whole originals and split-off copies.
            // Because they are re-added after the loop, repacked details end up at the end of the
            // list.
            var results = new List<shipping_stockup_detail>();
            //移掉发运单明细标准化创建
            details.RemoveAll(x => totalPickStockupDetails.Contains(x));
            //将需拣货的发运单按货位组分组
            Dictionary<string, IEnumerable<shipping_stockup_detail>> locGroupStockupDetailMap = GetLocGroupStockupDetailMap(totalPickStockupDetails);
            var locGroupIds = locGroupStockupDetailMap.Keys.ToList();
            //查询货位组的主拣货容器设置
            var locGroupMainContainers = _repo.GetByQuery<location_pick_route_container>(x => locGroupIds.Contains(x.PICK_ROUTE_ID) && x.IS_MAIN == "Y", true, false);
            // Caps the number of distinct SKUs per pallet. A value below 1 leaves pallets limited
            // only by weight and volume.
            var lpnSkuCounts = CacheSysSetting.GetSettingDeciamlValue(_unity, "SYS-Tbrarito-10005", null);
            var packIds = totalPickStockupDetails.Select(x => x.PACK_ID).ToList();
            var packages = _repo.GetByIDs<pack_detail>(x => x.PACK_ID, packIds, false);
            foreach (var locGroupStockupDetail in locGroupStockupDetailMap)
            {
                var mainContainer = locGroupMainContainers.Find(x => x.PICK_ROUTE_ID == locGroupStockupDetail.Key);
                TotalPickPallet pallet = GetNewPallet(mainContainer);
                foreach (var stockupDetail in locGroupStockupDetail.Value)
                {
                    stockupDetail.STOCKUP_MODE = "PICK";
                    do
                    {
                        // Once a pallet holds the maximum number of SKUs, a new one is opened
                        // before placing anything, even a SKU already on it.
                        if (lpnSkuCounts >= 1 && pallet.SkuIds.Count >= lpnSkuCounts)
                        {
                            pallet = GetNewPallet(mainContainer);
                        }
                        Tuple<decimal, decimal> totalWeightVolume = CalculateDetailWeightVolume(stockupDetail, packages);
                        decimal totalWeight = totalWeightVolume.Item1;
                        decimal totalVolume = totalWeightVolume.Item2;
                        // If the whole detail fits, it keeps its own line, goes on this pallet and
                        // ends the loop. Otherwise it is split by how many units the remaining
                        // space can take.
                        if (totalWeight <= pallet.SURPLUS_WEIGHT && totalVolume <= pallet.SURPLUS_VOLUME)
                        {
                            stockupDetail.TO_LPN_ID = pallet.LPN_ID;
                            results.Add(stockupDetail);
                            pallet.WEIGHT += totalWeight;
                            pallet.VOLUME += totalVolume;
                            //是否存在sku
                            if (pallet.SkuIds.Contains(stockupDetail.SKU_ID))
                            {
                                break;
                            }
                            pallet.SkuIds.Add(stockupDetail.SKU_ID);
                            break;
                        }
                        // Per-unit weight and volume come from the detail's totals. For pack
                        // levels 2 and 3 they are multiplied by the detail's PACK_QTY, so the
                        // count below is in whole packs.
                        decimal? weightPerStandardQty = totalWeight / stockupDetail.STOCKUP_QTY;
                        decimal? volumePerStandardQty = totalVolume / stockupDetail.STOCKUP_QTY;
                        //阶厢装箱率 * 标准件件厢*件体积
                        if (stockupDetail.PACK_LEVEL == "2" || stockupDetail.PACK_LEVEL == "3")
                        {
                            weightPerStandardQty = stockupDetail.PACK_QTY * weightPerStandardQty;
                            volumePerStandardQty = stockupDetail.PACK_QTY * volumePerStandardQty;
                        }
                        // Each limit gives a truncated whole count and the smaller one wins.
                        // Example: remaining weight 12 and volume 100, at 2 and 0.5 per unit, give
                        // 6 and 200, so 6 are placed.
                        decimal stockupQtyCanStore = Math.Truncate(pallet.SURPLUS_WEIGHT / weightPerStandardQty.Value);
                        decimal stockupQtyCanStore2 = Math.Truncate(pallet.SURPLUS_VOLUME / volumePerStandardQty.Value);
                        decimal stockup_qty_can_store = stockupQtyCanStore > stockupQtyCanStore2 ? stockupQtyCanStore2 : stockupQtyCanStore;
                        if (stockup_qty_can_store > 0)
                        {
                            pallet.WEIGHT = pallet.WEIGHT + (stockup_qty_can_store * weightPerStandardQty.Value);
                            pallet.VOLUME = pallet.VOLUME + (stockup_qty_can_store * volumePerStandardQty.Value);
                            totalWeight = stockup_qty_can_store;
                            // The copy takes the placed quantity, this pallet and a new line id,
                            // and the original keeps the rest. With STOCKUP_QTY 10 and PACK_QTY 1,
                            // 6 go here and 4 wait for the next pass.
                            decimal? currentDetailStockupQty = totalWeight * stockupDetail.PACK_QTY;
                            shipping_stockup_detail temp_detail = AutoMapperTool.Map<shipping_stockup_detail, shipping_stockup_detail>(stockupDetail);
                            temp_detail.STOCKUP_QTY = currentDetailStockupQty;
                            temp_detail.TO_LPN_ID = pallet.LPN_ID;
                            temp_detail.LINE_ID = GetLineMaxLineId(stockupDetail);
                            //是否存在sku
                            if (!pallet.SkuIds.Contains(stockupDetail.SKU_ID))
                            {
                                pallet.SkuIds.Add(stockupDetail.SKU_ID);
                            }
                            results.Add(temp_detail);
                            stockupDetail.STOCKUP_QTY = stockupDetail.STOCKUP_QTY - currentDetailStockupQty;
                        }
                        // A pallet still empty after this attempt could not take even one unit, so
                        // the method stops here instead of opening pallets endlessly.
                        if (pallet.WEIGHT <= decimal.Zero)
                        {
                            throw new BusinessException(C.R($"货位组{locGroupStockupDetail.Key}主容器设定的重量限制或者体积限制太小"));
                        }
                        // After a split or a miss, the current pallet is abandoned even if space
                        // remains. The loop repeats with a fresh pallet until the detail's
                        // quantity is used up.
                        pallet = GetNewPallet(mainContainer);
                    }
                    while (!(stockupDetail.STOCKUP_QTY <= 0));
                }
            }
            if (results.Any())
            {
                details.AddRange(results);
            }
            return details;
        }
        /// <summary>
        /// 计算明细的重量体积
        /// </summary>
        /// <param name="stockupDetail"></param>
        /// <param name="packeDetails"></param>
        private Tuple<decimal, decimal> CalculateDetailWeightVolume(shipping_stockup_detail stockupDetail, List<pack_detail> packeDetails)
        {
            // Prefers the pack row for the detail's unit. If that row is missing or lacks a
            // positive tare or volume, it falls back to the same pack's level-3 row, and it throws
            // if that is also unusable.
            pack_detail packDetail = packeDetails.Find(x => x.PACK_ID == stockupDetail.PACK_ID && x.UOM_ID == stockupDetail.UOM_ID);
            if (packDetail == null || packDetail.TARE <= decimal.Zero || packDetail.VOLUME <= decimal.Zero)
            {
                packDetail = packeDetails.Find(x => x.PACK_ID == stockupDetail.PACK_ID && x.PACK_LEVEL == "3");
            }
            if (packDetail == null || packDetail.TARE <= decimal.Zero || packDetail.VOLUME <= decimal.Zero || packDetail.PACK_QTY <= decimal.Zero)
            {
                throw new BusinessException(C.R($"包装代码{stockupDetail.PACK_ID}设置有误"));
            }
            // Totals scale with the number of packs. Example: 24 units with PACK_QTY 12, TARE 5
            // and VOLUME 0.2 give 2 packs, weight 10 and volume 0.4.
            decimal pack_qty = stockupDetail.STOCKUP_QTY.Value / packDetail.PACK_QTY.Value;
            decimal totalWeight = pack_qty * packDetail.TARE.Value;
            decimal totalVolume = pack_qty * packDetail.VOLUME.Value;
            return new Tuple<decimal, decimal>(totalWeight, totalVolume);
        }
        /// <summary>
        /// 获得新的拣货总容器
        /// </summary>
        /// <param name="mainContainer"></param>
        private TotalPickPallet GetNewPallet(location_pick_route_container mainContainer)
        {
            // A missing main container, or one with neither a positive weight limit nor a positive
            // volume limit, is rejected. Each new pallet starts empty with an LPN from the
            // SHIPPING_CONTAINER sequence.
            if (mainContainer == null || (mainContainer.WEIGHT_LIMIT <= decimal.Zero && mainContainer.VOLUME_LIMIT <= decimal.Zero))
            {
                throw new BusinessException(C.R("货位组:" + mainContainer?.PICK_ROUTE_ID + ",主容器不存在或主容器重量体积限制太小"));
            }
            return new TotalPickPallet()
            {
                WEIGHT_LIMIT = mainContainer.WEIGHT_LIMIT,
                VOLUME_LIMIT = mainContainer.VOLUME_LIMIT,
                LPN_ID = NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_CONTAINER", null),
                SkuIds = new List<string>()
            };
        }
    }
}
