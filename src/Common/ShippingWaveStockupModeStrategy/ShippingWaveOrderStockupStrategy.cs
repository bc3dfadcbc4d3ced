/*
 * Computes stockup tasks for one shipping order line at a time. Each inventory batch from the
 * stockup processor runs through a chain of processors built for that batch, until the line's
 * remaining quantity is covered. An owner → SKU → task index is kept across calls, so later lines
 * count earlier lines' tasks as used stock. If a line gets nothing, or gets only part of its
 * quantity while SetOptions has set the all-or-nothing flag, its new tasks and replenishment
 * requests are removed from the index before a business exception is thrown.
 */
using Newtonsoft.Json;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using static SCM.WMS7.Service.Common.Cache.CacheLocationData;
using static SCM.WMS7.Service.Common.CacheConfigExtensions;
using Quantum.FrameWorkCore.Toolkits;
using SCM.WMS7.DTO.Strategy.ShippingWaveOrderStockupStrategy;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    // 波次转批 备货模式 订单
    public class ShippingWaveOrderStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        private IWmsWorkContext unity;

        private ShippingWaveService service;

        /// <summary>
        /// Read through the service on each access, so it follows whichever order the service
        /// currently holds.
        /// </summary>
        protected string WaveId { get => this.service.Order.WAVE_ID; }

        protected wave_template Template { get => this.service.Template; }

        private WaveStockupService stockupService;

        private CacheOwnerInfo ownerInfo;

        private CacheLocationData locInfo;

        private CrudRepositoryBase repo;

        private ShippingOrderRelatedData relatedData;

        private StockupProcessor process;

        private Processor.StockupProcessor detailProcess;

        private UnitOfWork<SCM.WMS7.Model.Models.scmwmsContext> unitofWork;

        private UnitOfWorkWrap<SCM.WMS7.Model.Models.scmwmsContext> unitofWorkWrap;


        private Dictionary<string, decimal> lineIdMap;


        /// <summary>
        /// Backed by orderDetailFails, which is null until Reset assigns a list.
        /// </summary>
        public List<SyncResult> FailResults { get => this.orderDetailFails; }

        /// <summary>
        /// 补货请求
        /// </summary>
        public List<ReplenishmentPreViewRequestDTO> ExceedStockupDetails { get; set; }

        /// <summary>
        /// Owner id → SKU id → stockup tasks. Read as reservations and updated in place by the
        /// Add/Remove helpers, so results persist between GenerateStockupDetails calls.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> stockupeds;

        private List<SyncResult> orderDetailFails;

        private WaveStockupOptions options;

        public ShippingWaveOrderStockupStrategy(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>
        /// ExceedStockupDetails must be non-null before GenerateStockupDetails reaches its final
        /// AddRange.
        /// </summary>
        private void Reset()
        {
            this.ExceedStockupDetails = new List<ReplenishmentPreViewRequestDTO>();
            this.orderDetailFails = new List<SyncResult>();
        }

        /// <summary>
        /// 提交需求和库存
        /// </summary>
        private void Commit()
        {
            this.unitofWorkWrap.OnlyCommitToUnitOfWork();
            this.unitofWork.Commit(true);
        }

        private void CacheSkuInfo(List<shipping_order_detail> details)
        {
            // Caching runs once per owner with that owner's distinct SKUs. For example, lines
            // A/S1, A/S1 and B/S2 lead to one call for A with [S1] and one for B with [S2].
            foreach (var grouping in details.GroupBy(n => n.OWNER_ID))
            {
                string[] skuIds = grouping.Select(n => n.SKU_ID).Distinct().ToArray();
                this.ownerInfo.CacheOutboundSkuInfoWithReps(grouping.Key, skuIds);
            }
        }

        private static string[] GetTrackFields(List<stockup_rule_detail> ruleDetails)
        {
            // Only an exact "Y" marks a rule field as tracked.
            return ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();
        }

        public List<shipping_stockup_detail> GenerateStockupDetails(shipping_order_detail detail)
        {
            List<stockup_rule_detail> ruleDetails = this.detailProcess.GetStockupRuleDetail();

            if (ruleDetails.Count == 0)
            {
                throw new BusinessException(C.R("Outbound_001244"));
            }

            var allStockuped = new List<shipping_stockup_detail>();
            // Both key checks avoid a KeyNotFoundException for an owner or SKU with no tasks yet.
            // allStockuped is a separate list, so removing items from it later leaves the index
            // untouched.
            if (this.stockupeds.ContainsKey(detail.OWNER_ID) && this.stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
            {
                allStockuped.AddRange(this.stockupeds[detail.OWNER_ID][detail.SKU_ID]);
            }

            var orderDetailStockupeds = allStockuped.Where(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == detail.LINE_ID).ToList();

            // This is the quantity still open after this line's existing tasks; zero or less means
            // the line is already fully stocked.
            decimal qty = this.detailProcess.GetCanStockupQty(orderDetailStockupeds);

            if (qty <= 0)
            {
                throw new BusinessException("已备货完成");
            }

            // Kept so that the check after the loop can tell whether any batch assigned anything.
            decimal originalQty = qty;

            // Each batch is lazy, so its inventory is loaded only when Value is read; batches
            // after the one that covers the quantity are never loaded.
            List<Lazy<List<vinventory>>> skuInvs = this.detailProcess.GetInvs();

            // What remains is the other lines' tasks for this owner and SKU, which count as
            // already-used stock below.
            allStockuped.RemoveAll(orderDetailStockupeds);

            // 新增的订单备货任务
            List<shipping_stockup_detail> orderDetailNewStockups = new();

            // 新的超量备货
            List<ReplenishmentPreViewRequestDTO> orderDetailNewExceedStockupDetails = new();
            // Links each replenishment request to the task built from it. This blocks duplicate
            // adds across batches and lets rollback find the exact task objects.
            Dictionary<ReplenishmentPreViewRequestDTO, shipping_stockup_detail> stockupReplenishMap = new();

            foreach (var skuInv in skuInvs)
            {
                var invs = skuInv.Value;
                if (invs.Count == 0)
                {
                    continue;
                }

                // Locations are registered before GetLocations reads them. Only storage-usage
                // locations reach the processors.
                List<string> locs = invs.Select(n => n.LOC).Distinct().ToList();
                this.locInfo.RegisterIds(locs);

                List<Model.Models.location> locations = this.locInfo.GetLocations(locs).Where(n => n.LOC_USAGE_SC == "StorageLoc").ToList();

                // 库存真实/预约的数量
                var num = this.detailProcess.GetStockupUsedInfo(invs, allStockuped, ruleDetails);

                // orderDetailNewStockups is handed to the processors, which add their tasks to it;
                // the list grows across batches.
                List<ShippingWaveStockupAbstractProcessor> strategies = ShippingWaveStockupProcessorBuilder.Build(this.repo, this.Template, this.service.StockupRuleTrackFilters.Select(n => n.FIELD_ID).ToList(), this.lineIdMap, this.ownerInfo, orderDetailNewStockups, detail.SKU_OWNER_ID, new List<replenishment>(), null, locations, true, false, null, null, this.service.StockupRule);

                Dictionary<string, List<shipping_stockup_detail>> tmpSkuStockupeds = new Dictionary<string, List<shipping_stockup_detail>>();

                foreach (var strategy in strategies)
                {
                    strategy.InitSameSku(tmpSkuStockupeds);
                }

                // The processors see only the open quantity, with progress zeroed. For example, an
                // order line for 10 with 4 already stocked gives ORIGINAL_QTY and ORDER_QTY of 6.
                var dto = detail.Map<v_shipping_detail_list>();

                dto.ORIGINAL_QTY = qty;
                dto.ORDER_QTY = dto.ORIGINAL_QTY;
                dto.ALLOCATED_QTY = 0;
                dto.PICKED_QTY = 0;
                dto.SHIPPED_QTY = 0;
                dto.STOCKUP_QTY = 0;
                var detailDtos = new List<v_shipping_detail_list>() { dto };

                // DISTRIBUTE_QTY starts at the open quantity and is read back after the processors
                // run as the amount still unassigned.
                var waveOrderStockupDetailDto = new WaveOrderStockupDetail()
                {
                    SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    OWNER_ID = detail.OWNER_ID,
                    SKU_OWNER_ID = detail.SKU_OWNER_ID,
                    WAVE_ID = this.WaveId,
                    DISTRIBUTE_QTY = qty
                };

                foreach (var strategy in strategies)
                {
                    strategy.Build(waveOrderStockupDetailDto, detailDtos, invs, num);
                }

                // A null result counts as 0, which means fully covered.
                qty = waveOrderStockupDetailDto.DISTRIBUTE_QTY.GetValueOrDefault();

                // New tasks are put into the index and allStockuped here, so the next batch sees
                // them as used; the Contains checks skip tasks already added by an earlier batch.
                this.AddNewStockups(detail, orderDetailNewStockups, allStockuped);

                foreach (var strategy in strategies)
                {
                    if (strategy.Exceeds != null && strategy.Exceeds.Count > 0)
                    {
                        orderDetailNewExceedStockupDetails.AddRange(strategy.Exceeds);
                    }
                }

                // The request list accumulates across batches; the map keeps earlier requests from
                // being turned into tasks twice.
                this.AddExceedStockups(detail, orderDetailNewExceedStockupDetails, stockupReplenishMap, allStockuped);

                if (qty == 0)
                {
                    break;
                }
            }

            // Nothing was assigned, for example 6 open before the loop and still 6 after it, so
            // everything added is rolled back.
            if (qty == originalQty)
            {
                // 移除掉这次计算产生的备货和预备货
                this.RemoveStockups(detail, orderDetailNewStockups);
                this.RemoveExceedStockups(detail, orderDetailNewExceedStockupDetails, stockupReplenishMap);

                throw new BusinessException("没有满足条件的库存");
            }

            // A partial result, for example 6 open with 2 left, is accepted unless options asks
            // for all-or-nothing, in which case it is rolled back.
            if (qty != 0 && this.options != null && this.options.IsAllStockuped)
            {
                // 移除掉这次计算产生的备货和预备货
                this.RemoveStockups(detail, orderDetailNewStockups);
                this.RemoveExceedStockups(detail, orderDetailNewExceedStockupDetails, stockupReplenishMap);

                throw new BusinessException("库存不足,不能全部备货");
            }

            // Requests reach the public list only once the line's result is kept.
            this.ExceedStockupDetails.AddRange(orderDetailNewExceedStockupDetails);

            return orderDetailNewStockups;
        }

        /// <summary>
        /// 添加新的算法结果备货任务
        /// </summary>
        private void AddNewStockups(shipping_order_detail detail, List<shipping_stockup_detail> newStockups, List<shipping_stockup_detail> otherStockupeds = null)
        {
            // Nested index entries are created on first use. Contains checks keep tasks that are
            // already present from being added again.
            if (newStockups.Count > 0)
            {
                if (!this.stockupeds.ContainsKey(detail.OWNER_ID))
                {
                    this.stockupeds.Add(detail.OWNER_ID, new Dictionary<string, List<shipping_stockup_detail>>());
                }

                if (!this.stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
                {
                    this.stockupeds[detail.OWNER_ID].Add(detail.SKU_ID, new List<shipping_stockup_detail>());
                }

                List<shipping_stockup_detail> skuAllStockupeds = this.stockupeds[detail.OWNER_ID][detail.SKU_ID];

                foreach (shipping_stockup_detail stockup in newStockups)
                {
                    if (!skuAllStockupeds.Contains(stockup))
                    {
                        skuAllStockupeds.Add(stockup);
                    }
                    if (otherStockupeds != null && !otherStockupeds.Contains(stockup))
                    {
                        otherStockupeds.Add(stockup);
                    }
                }
            }
        }

        /// <summary>
        /// 添加新的算法结果超量备货任务
        /// </summary>
        private void AddExceedStockups(shipping_order_detail detail, List<ReplenishmentPreViewRequestDTO> newExceedStockupDetails, Dictionary<ReplenishmentPreViewRequestDTO, shipping_stockup_detail> stockupReplenishMap, List<shipping_stockup_detail> otherStockupeds = null)
        {
            if (newExceedStockupDetails.Count > 0)
            {
                if (!this.stockupeds.ContainsKey(detail.OWNER_ID))
                {
                    this.stockupeds.Add(detail.OWNER_ID, new Dictionary<string, List<shipping_stockup_detail>>());
                }

                if (!this.stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
                {
                    this.stockupeds[detail.OWNER_ID].Add(detail.SKU_ID, new List<shipping_stockup_detail>());
                }

                List<shipping_stockup_detail> skuAllStockupeds = this.stockupeds[detail.OWNER_ID][detail.SKU_ID];

                foreach (var stockupDto in newExceedStockupDetails)
                {
                    if (!stockupReplenishMap.ContainsKey(stockupDto))
                    {
                        // A task is built from the request's stockup data and takes its location
                        // from the request's inventory row.
                        var stockup = stockupDto.Stockup.Map<shipping_stockup_detail>();

                        stockup.LOC = stockupDto.Inv.LOC;

                        stockupReplenishMap.Add(stockupDto, stockup);

                        skuAllStockupeds.Add(stockup);

                        if (otherStockupeds != null)
                        {
                            otherStockupeds.Add(stockup);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 移除备货
        /// </summary>
        private void RemoveStockups(shipping_order_detail detail, List<shipping_stockup_detail> newStockups)
        {
            // With no owner or SKU entry there is nothing to remove.
            if (newStockups.Count > 0)
            {
                if (!this.stockupeds.ContainsKey(detail.OWNER_ID))
                {
                    return;
                }

                if (!this.stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
                {
                    return;
                }

                this.stockupeds[detail.OWNER_ID][detail.SKU_ID].RemoveAll(newStockups);
            }
        }

        /// <summary>
        /// 移除超量备货
        /// </summary>
        private void RemoveExceedStockups(shipping_order_detail detail, List<ReplenishmentPreViewRequestDTO> newExceedStockupDetails, Dictionary<ReplenishmentPreViewRequestDTO, shipping_stockup_detail> stockupReplenishMap)
        {
            if (newExceedStockupDetails.Count > 0)
            {
                if (!this.stockupeds.ContainsKey(detail.OWNER_ID))
                {
                    return;
                }

                if (!this.stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
                {
                    return;
                }

                List<shipping_stockup_detail> skuAllStockupeds = new();
                // Removal needs the task objects that AddExceedStockups created, so a request
                // missing from the map throws ArgumentNullException.
                foreach (ReplenishmentPreViewRequestDTO stockupDto in newExceedStockupDetails)
                {
                    if (!stockupReplenishMap.ContainsKey(stockupDto))
                    {
                        throw new ArgumentNullException(nameof(newExceedStockupDetails), nameof(RemoveExceedStockups));
                    }
                    skuAllStockupeds.Add(stockupReplenishMap[stockupDto]);
                }

                this.stockupeds[detail.OWNER_ID][detail.SKU_ID].RemoveAll(skuAllStockupeds);
            }
        }

        /// <summary>
        /// Returns the same instance, so the call can be chained.
        /// </summary>
        public IShippingWaveStockupModeStrategy SetOptions(WaveStockupOptions options)
        {
            this.options = options;
            return this;
        }
    }
}
