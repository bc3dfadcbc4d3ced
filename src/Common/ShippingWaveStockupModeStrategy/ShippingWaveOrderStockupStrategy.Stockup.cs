/*
 * Runs stock-up for every order ID in the wave service's order list. It loads orders, processes,
 * process lists and details through relatedData, then warms the SKU cache, the open stock-up cache
 * and the line map before any line is processed. Each detail line goes through the detail
 * processor, whose generator callback is GenerateStockupDetails; that callback places the line's
 * quantity on inventory and records new and exceed rows in the shared stockupeds cache, so later
 * lines see earlier placements. Failed lines go to FailResults; if no line succeeds, a business
 * exception is thrown. Otherwise the changes and the wave status are saved in one ReadCommitted
 * transaction, and exceed rows are then handed to the replenishment service.
 */
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.OutboundDTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public class ShippingWaveOrderStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// Work context used by the constructor to resolve collaborators, and by Stockup to resolve
        /// the replenishment task service only when exceed rows exist.
        /// </summary>
        Quantum.Framework.IWmsWorkContext unity;
        ShippingWaveService service;
        WaveStockupService stockupService;
        CacheOwnerInfo ownerInfo;
        Cache.CacheLocationData locInfo;
        Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo;
        ShippingOrderRelatedData relatedData;
        Processor.OrderProcessor.StockupProcessor process;
        Common.Processor.StockupProcessor detailProcess;
        Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext> unitofWork;
        UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;

        protected string WaveId => service.Order.WAVE_ID;
        protected wave_template Template => service.Template;

        /// <summary>
        /// Filled by SetOrderLineMap with keys shaped like "|SO1|3|", carrying leading and trailing
        /// pipes; the map is handed to every stockup processor built in GenerateStockupDetails.
        /// </summary>
        Dictionary<string, decimal> lineIdMap;// <shippingOrderId |lineId,max number>
        /// <summary>
        /// Owner ID to SKU ID to stock-up rows. It starts with the open rows loaded by
        /// CacheStockupInfo, gains rows from AddNewStockups and AddExceedStockups, and loses them
        /// again through the Remove methods when a line is rejected, so every order line in the run
        /// shares one view of what is already reserved.
        /// </summary>
        Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>> stockupeds;

        /// <summary>
        /// Returns the live list; it is only cleared at construction, so repeated Stockup calls on
        /// one instance accumulate failures.
        /// </summary>
        public List<SyncResult> FailResults
        {
            get
            {
                return orderDetailFails;
            }
        }
        /// <summary>
        /// One entry per failed detail line, marked IS_OK "N" and carrying the exception message.
        /// </summary>
        List<SyncResult> orderDetailFails;
        /// <summary>
        /// Set through SetOptions; while null, the all-or-nothing check in GenerateStockupDetails
        /// is skipped.
        /// </summary>
        WaveStockupOptions options;
        /// <summary>
        /// 超出备货库存生成补货任务
        /// </summary>
        public List<ReplenishmentPreViewRequestDTO> ExceedStockupDetails { get; set; }
        /// <summary>
        /// Resolves every collaborator from the work context, then calls Reset so the result lists
        /// exist before Stockup or GenerateStockupDetails touch them.
        /// </summary>
        public ShippingWaveOrderStockupStrategy(Quantum.Framework.IWmsWorkContext unity) : base(unity.Resolve<IOrderInterceptionManager>(), unity.Resolve<IOutboundProcessDataProvide>())
        {
            this.unity = unity;
            this.service = unity.Resolve<IShippingWaveService>() as ShippingWaveService;
            this.stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            this.ownerInfo = unity.Resolve<CacheOwnerInfo>();
            this.repo = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            this.unitofWork = unity.Resolve<Quantum.FrameWorkCore.EFEx.UnitOfWork<Model.Models.scmwmsContext>>();
            this.unitofWorkWrap = unity.Resolve<EFEx.UnitOfWorkWrap<Model.Models.scmwmsContext>>();
            this.process = unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
            this.detailProcess = unity.Resolve<Processor.StockupProcessor>();
            this.relatedData = unity.Resolve<ShippingOrderRelatedData>();
            this.locInfo = unity.Resolve<Cache.CacheLocationData>();
            Reset();
        }
        /// <summary>
        /// Called only from the constructor.
        /// </summary>
        void Reset()
        {
            ExceedStockupDetails = new List<ReplenishmentPreViewRequestDTO>();
            orderDetailFails = new List<SyncResult>();
        }
        public void Stockup()
        {
            var orderIds = service.AllOrderIds;
            var orders = new List<shipping_order>();
            var processes = new List<shipping_process>();
            var processLists = new List<shipping_process_list>();
            var details = new List<shipping_order_detail>();
            // The four lists are filled in place and later split per order inside the loop.
            relatedData.Fill(orderIds, orders, processes, processLists, details);
            CacheSkuInfo(details);
            // Both caches and the line map must be built before the loop, because
            // GenerateStockupDetails reads stockupeds and lineIdMap for every line.
            CacheStockupInfo(details);
            SetOrderLineMap(orderIds);
            InterceptOrder(details);

            // Both processors share this options instance, the related data and the generator
            // callback, so every line's rows come from GenerateStockupDetails.
            var processOptions = new ShippingOrderOptions { IsNotReloadDetail = true, ProhibitWarningStatus = true };
            this.process.SetOptions(processOptions);
            this.process.SetGenerateDetail(GenerateStockupDetails);
            this.process.SetRelatedData(relatedData);
            // Auto-commit is off so that nothing is saved until the transaction block below.
            this.process.SetIsAutoCommit(false);
            this.detailProcess.SetOptions(processOptions);
            this.detailProcess.SetGenerateDetail(GenerateStockupDetails);
            this.detailProcess.SetRelatedData(relatedData);

            // Becomes true once any line in any order succeeds; it decides whether the whole run
            // fails.
            bool isdata = false;
            // 追踪实体状态
            var autoDetectChangesEnabled = unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled;
            if (!autoDetectChangesEnabled)
            {
                unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
            }

            foreach (var orderId in orderIds)
            {
                var localDetails = details.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList();
                // The order is registered in relatedData and given its own slice of data before
                // process.Init reads it.
                relatedData.Register(orderId);
                relatedData.SetData(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                    processes.FirstOrDefault(n => n.ORDER_ID == orderId),
                    processLists.Where(n => n.ORDER_ID == orderId).ToList(), localDetails);
                this.process.Init(orderId);
                var hasSuccess = false;
                // Each line has its own try block, so one failing line is recorded and the
                // remaining lines still run.
                foreach (var detail in localDetails)
                {
                    try
                    {
                        this.detailProcess.SetProcessData(detail, true);
                        this.detailProcess.Exceute();
                        // Records the line's result on the order processor only after Exceute
                        // returned without throwing.
                        this.process.RecordDetailResult();
                        hasSuccess = true;
                        isdata = true;
                    }
                    catch (Exception ex)
                    {
                        orderDetailFails.Add(new SyncResult()
                        {
                            IS_OK = "N",
                            DATA_ID = detail.SHIPPING_ORDER_ID,
                            DATA_LINE_ID = detail.LINE_ID.ToString(),
                            ERROR_MSG = ex.Message,
                        });
                    }
                }
                // Orders whose lines all failed are left without an UpdateOrder call.
                if (hasSuccess)
                {
                    this.process.UpdateOrder();
                }
            }

            // Only the first failure is shown; for example, with three failed lines across two
            // orders, the message names just the first line's order ID, line ID and error.
            if (!isdata)
            {
                var errorMsg = "备货失败";
                if (orderDetailFails.Count > 0)
                {
                    var result = orderDetailFails.First();
                    errorMsg += $":{C.R("SHIPPING_ORDER_ID")}[{result.DATA_ID}],{C.R("LINE_ID")}[{result.DATA_LINE_ID}],{result.ERROR_MSG}";
                }
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(errorMsg);
            }

            // Everything saved from here runs inside one ReadCommitted transaction on the unit of
            // work's context.
            using var tran = unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                // Order: flush the wrapper into the unit of work and save, update the wave status,
                // save again, then commit the transaction.
                Commit();
                stockupService.UpdateWaveStatusById(service.Order, service.AllOrderIds);
                unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Discards the unit of work's pending state and rolls back before rethrowing.
                unitofWork.Reset();
                tran.Rollback();
                throw ex;
            }
            finally
            {
                unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = autoDetectChangesEnabled;
            }

            // 生成缺货补货池数据
            if (ExceedStockupDetails != null && ExceedStockupDetails.Count > 0)
            {
                var template = repo.GetByID<replenishment_template>(Template.REPLENISHMENT_TEMPLATE_ID);
                // Without a replenishment template the method returns quietly, and the collected
                // exceed rows are not used.
                if (template == null)
                    return;
                var replenishmentTaskService = unity.Resolve<IReplenishmentTaskService>();
                replenishmentTaskService.Init(template, WaveId, true);
                var preViews = replenishmentTaskService.GeneratePre(ExceedStockupDetails, null);
                replenishmentTaskService.DisposeInv(preViews);
            }
        }

        /// <summary>
        /// Pushes the changes held by the wrapper into the unit of work, then saves them.
        /// </summary>
        private void Commit()
        {
            this.unitofWorkWrap.OnlyCommitToUnitOfWork();
            this.unitofWork.Commit(true);
        }

        /// <summary>
        /// <see cref="ShippingWaveOrderStockupStrategy.lineIdMap"/>
        /// </summary>
        void SetOrderLineMap(List<string> orderIds)
        {
            var queryable = repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID));
            this.lineIdMap = queryable.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID })
                .Select(n => new
                {
                    ORDER_LINE_ID = n.Key.ORDER_LINE_ID,
                    SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID,
                    LINE_ID = n.Max(m => m.LINE_ID),
                })
                .ToList()
                .ToDictionary(n => $"|{n.SHIPPING_ORDER_ID}|{n.ORDER_LINE_ID}|", n => Math.Floor(n.LINE_ID));
        }

        void CacheSkuInfo(List<shipping_order_detail> details)
        {
            // One cache call per owner, with that owner's distinct SKU IDs.
            foreach (var propItem in details.GroupBy(n => n.OWNER_ID))
            {
                var skuIds = propItem.Select(n => n.SKU_ID).Distinct().ToArray();
                this.ownerInfo.CacheOutboundSkuInfoWithReps(propItem.Key, skuIds);
            }
        }

        /// <summary>
        /// Rebuilds the cache on every run with one query per owner: rows in status 10 or 20 whose
        /// stock-up quantity exceeds the picked quantity, grouped by SKU. GroupBy keys are unique,
        /// so the Add cannot meet a duplicate owner.
        /// </summary>
        void CacheStockupInfo(List<shipping_order_detail> details)
        {
            this.stockupeds = new Dictionary<string, Dictionary<string, List<shipping_stockup_detail>>>();
            // 缓存备货信息
            foreach (var propItem in details.GroupBy(n => n.OWNER_ID))
            {
                var ownerId = propItem.Key;
                var skuIds = propItem.Select(n => n.SKU_ID).Distinct().ToArray();
                this.stockupeds.Add(propItem.Key, this.repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == ownerId
                && skuIds.Contains(n.SKU_ID) && new[] { 10, 20 } /*备货完成状态*/.Contains(n.STOCKUP_STATUS_SC)
                && (n.STOCKUP_QTY - n.PICKED_QTY) > (decimal?)0, true, true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList()));
            }
        }

        /// <summary>
        /// Returns the FIELD_ID of each rule detail flagged IS_STOCKUP_TRACKING "Y", or an empty
        /// array when none is flagged.
        /// </summary>
        static string[] GetTrackFields(List<stockup_rule_detail> ruleDetails)
        {
            return ruleDetails.Where(n => n.IS_STOCKUP_TRACKING == "Y").Select(n => n.FIELD_ID).ToArray();
        }

        /// <summary>
        /// 生产备货明细
        /// </summary>
        public List<shipping_stockup_detail> GenerateStockupDetails(shipping_order_detail detail)
        {
            // A line with no stock-up rule details cannot be placed at all.
            var ruleDetails = detailProcess.GetStockupRuleDetail();
            if (ruleDetails.Count == 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("Outbound_001244"));
            }
            // 返回的可用库存排序按备货策略排序库存
            var newStockups = new List<shipping_stockup_detail>();
            var exceededStockupDetails = new List<ReplenishmentPreViewRequestDTO>();

            // 移除已备货的结果
            var localStockupeds = new List<shipping_stockup_detail>();
            // Copies the cached bucket so the removals below leave the shared cache untouched.
            if (stockupeds.ContainsKey(detail.OWNER_ID) && stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
            {
                localStockupeds.AddRange(stockupeds[detail.OWNER_ID][detail.SKU_ID]);
            }
            // Rows already stocked up for this exact order line.
            var orderedStockuped = localStockupeds.Where(n => n.SHIPPING_ORDER_ID == detail.SHIPPING_ORDER_ID && n.ORDER_LINE_ID == detail.LINE_ID).ToList();

            var curQty = this.detailProcess.GetCanStockupQty(orderedStockuped);
            // Zero or less means the line needs nothing more, so it is rejected as already
            // complete.
            if (curQty <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("已备货完成");
            }
            // Holds the quantity still unplaced as the inventory groups are tried in turn.
            var originalQty = curQty;

            // do invs
            var invsSource = detailProcess.GetInvs();

            // After this, the local list holds only other lines' reservations, which
            // GetStockupUsedInfo receives, plus rows added in this call.
            IListExtensions.RemoveAll(localStockupeds, orderedStockuped);
            // Maps each exceed request to its copied stock-up row, so RemoveExceedStockups can
            // find that row again.
            var stockupReplenishMap = new Dictionary<ReplenishmentPreViewRequestDTO, shipping_stockup_detail>();
            // Inventory groups are tried in the order GetInvs returns them; empty groups are
            // skipped.
            foreach (var item in invsSource)
            {
                var invs = item.Value;
                if (invs.Count == 0)
                    continue;
                var locIds = invs.Select(n => n.LOC).Distinct().ToList();
                locInfo.RegisterIds(locIds);
                // Only locations whose usage is StorageLoc are passed to the processors.
                var locList = locInfo.GetLocations(locIds).Where(n => n.LOC_USAGE_SC == "StorageLoc").ToList();
                var usedData = detailProcess.GetStockupUsedInfo(invs, localStockupeds, ruleDetails);
                // The processors receive the same newStockups list that this method later caches
                // and returns.
                var stockupProcessors = ShippingWaveStockupProcessorBuilder.Build(repo, Template,
                    service.StockupRuleTrackFilters.Select(n => n.FIELD_ID).ToList(),
                    lineIdMap, ownerInfo, newStockups, detail.SKU_OWNER_ID, new List<replenishment>(),
                    locList: locList, isExec: true, stockupRule: service.StockupRule);
                // A fresh map per inventory group, shared by all of that group's processors.
                var otherSkuStockped = new Dictionary<string, List<shipping_stockup_detail>>();
                foreach (var stockupProcessor in stockupProcessors)
                {
                    stockupProcessor.InitSameSku(otherSkuStockped);
                }
                // The processors see a view row whose order and original quantities equal the
                // remaining quantity, with the other quantity counters zeroed.
                var outDetail = WmsAutoMapper.Mapper.Map<shipping_order_detail, v_shipping_detail_list>(detail);
                outDetail.ORIGINAL_QTY = originalQty;
                outDetail.ORDER_QTY = outDetail.ORIGINAL_QTY;
                outDetail.ALLOCATED_QTY = 0;
                outDetail.PICKED_QTY = 0;
                outDetail.SHIPPED_QTY = 0;
                outDetail.STOCKUP_QTY = 0;
                var outDetails = new List<v_shipping_detail_list> { outDetail };
                // DISTRIBUTE_QTY starts at the remaining quantity; after the processors run, it is
                // read back as the quantity still unplaced, with null counting as zero.
                var result = new WaveOrderStockupDetail
                {
                    SHIPPING_ORDER_ID = detail.SHIPPING_ORDER_ID,
                    LINE_ID = detail.LINE_ID,
                    SKU_ID = detail.SKU_ID,
                    SKU_NAME = detail.SKU_NAME,
                    OWNER_ID = detail.OWNER_ID,
                    SKU_OWNER_ID = detail.SKU_OWNER_ID,
                    WAVE_ID = WaveId,
                    DISTRIBUTE_QTY = originalQty,
                };
                foreach (var stockupProcessor in stockupProcessors)
                {
                    stockupProcessor.Build(result, outDetails, invs, usedData);
                }
                originalQty = result.DISTRIBUTE_QTY.GetValueOrDefault();

                // 缓存实际备货
                AddNewStockups(detail, newStockups, localStockupeds);

                // exceededStockupDetails accumulates across groups; AddExceedStockups skips
                // requests already in the map.
                foreach (var stockupProcessor in stockupProcessors)
                {
                    if (stockupProcessor.Exceeds != null && stockupProcessor.Exceeds.Count > 0)
                    {
                        exceededStockupDetails.AddRange(stockupProcessor.Exceeds);
                    }
                }
                AddExceedStockups(detail, exceededStockupDetails, stockupReplenishMap, localStockupeds);

                // Stops once the whole quantity has been placed.
                if (originalQty == decimal.Zero)
                    break;
            }

            // Nothing was placed anywhere; for example, 6 requested and 6 still unplaced. This
            // call's cache additions are undone before throwing.
            if (originalQty == curQty)
            {
                RemoveStockups(detail, newStockups);
                RemoveExceedStockups(detail, exceededStockupDetails, stockupReplenishMap);
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("没有满足条件的库存");
            }
            // Partial placement, for example 4 of 6, is rejected when IsAllStockuped is set, and
            // the cache additions are undone first.
            if (originalQty != 0 && this.options?.IsAllStockuped == true)
            {
                RemoveStockups(detail, newStockups);
                RemoveExceedStockups(detail, exceededStockupDetails, stockupReplenishMap);
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException("库存不足,不能全部备货");
            }
            // Exceed rows reach the instance list only for lines that succeed.
            this.ExceedStockupDetails.AddRange(exceededStockupDetails);
            return newStockups;
        }

        /// <summary>
        /// Creates the owner and SKU buckets on first use, then appends each new row to the shared
        /// cache and, when given, to the caller's local list, skipping rows those lists already
        /// contain.
        /// </summary>
        private void AddNewStockups(shipping_order_detail detail, List<shipping_stockup_detail> newStockups,
            List<shipping_stockup_detail> otherStockupeds = null)
        {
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
                var source = this.stockupeds[detail.OWNER_ID][detail.SKU_ID];

                foreach (var item in newStockups)
                {
                    if (!source.Contains(item))
                    {
                        source.Add(item);
                    }
                    if (otherStockupeds != null && !otherStockupeds.Contains(item))
                    {
                        otherStockupeds.Add(item);
                    }
                }
            }
        }

        /// <summary>
        /// For each request not yet mapped, copies its Stockup row with AutoMapper and sets LOC to
        /// the request's inventory location. It then stores the copy in the map, the shared cache
        /// and the optional local list, so later lines treat that quantity as reserved.
        /// </summary>
        private void AddExceedStockups(shipping_order_detail detail, List<ReplenishmentPreViewRequestDTO> newExceedStockupDetails,
            Dictionary<ReplenishmentPreViewRequestDTO, shipping_stockup_detail> stockupReplenishMap,
            List<shipping_stockup_detail> otherStockupeds = null)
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
                var source = this.stockupeds[detail.OWNER_ID][detail.SKU_ID];

                foreach (var item in newExceedStockupDetails)
                {
                    if (!stockupReplenishMap.ContainsKey(item))
                    {
                        var shippingStockupDetail = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(item.Stockup);
                        shippingStockupDetail.LOC = item.Inv.LOC;
                        stockupReplenishMap.Add(item, shippingStockupDetail);
                        source.Add(shippingStockupDetail);
                        if (otherStockupeds != null)
                        {
                            otherStockupeds.Add(shippingStockupDetail);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Does nothing when the owner or SKU bucket is missing; otherwise removes this call's rows
        /// from the shared cache.
        /// </summary>
        private void RemoveStockups(shipping_order_detail detail, List<shipping_stockup_detail> newStockups)
        {
            if (newStockups.Count > 0)
            {
                if (!stockupeds.ContainsKey(detail.OWNER_ID))
                    return;
                if (!stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
                    return;
                IListExtensions.RemoveAll(stockupeds[detail.OWNER_ID][detail.SKU_ID], newStockups);
            }
        }

        /// <summary>
        /// Every request must have a mapped row, or an ArgumentNullException is thrown; the mapped
        /// rows are then removed from the shared cache.
        /// </summary>
        private void RemoveExceedStockups(shipping_order_detail detail, List<ReplenishmentPreViewRequestDTO> newExceedStockupDetails,
            Dictionary<ReplenishmentPreViewRequestDTO, shipping_stockup_detail> stockupReplenishMap)
        {
            if (newExceedStockupDetails.Count > 0)
            {
                if (!stockupeds.ContainsKey(detail.OWNER_ID))
                    return;
                if (!stockupeds[detail.OWNER_ID].ContainsKey(detail.SKU_ID))
                    return;
                var removeStockups = new List<shipping_stockup_detail>();
                foreach (var item in newExceedStockupDetails)
                {
                    if (!stockupReplenishMap.ContainsKey(item))
                    {
                        throw new ArgumentNullException(nameof(newExceedStockupDetails), "RemoveExceedStockups");
                    }
                    removeStockups.Add(stockupReplenishMap[item]);
                }
                IListExtensions.RemoveAll(stockupeds[detail.OWNER_ID][detail.SKU_ID], removeStockups);
            }
        }

        /// <summary>
        /// Stores the options for the next run and returns this instance so calls can be chained.
        /// </summary>
        public IShippingWaveStockupModeStrategy SetOptions(WaveStockupOptions options)
        {
            this.options = options;
            return this;
        }
    }
}
