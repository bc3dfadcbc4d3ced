/*
 * Works out, for one shipping wave, how much of each SKU's usable inventory goes to each customer,
 * and turns that into stock-up detail records. Stockup drives the run. Wave order lines are summed
 * per customer and SKU, and inventory is read per SKU, narrowed by stock-up rule filters, allocate
 * and rotation rules, template location usages and a template location filter. Quantity held by
 * other pending stock-ups is taken off, and the distribute rule service splits the rest. Records
 * are built by per-SKU processors or by the shipping wave service, saved through the shared unit
 * of work, and order and wave statuses follow. Private fields act as per-run caches filled in a
 * fixed order, so later steps rely on earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Generate.Convertors;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor;
using SCM.WMS7.Service.Outbound;
using SCM.Contract.WMS7.IService;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// Services and caches are resolved once from the work context in the constructor. The unit
        /// of work is where stock-up records are added, and every Commit(true) call in this class
        /// goes through it.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;
        private ShippingWaveService service;
        private WaveStockupService stockupService;
        private CacheOwnerInfo ownerInfo;
        private CrudRepositoryBase repo;
        private DistributeRuleService ruleService;
        private StockupProcessor process;
        private ShippingOrderRelatedData relatedData;
        private UnitOfWork<scmwmsContext> unitofWork;

        /// <summary>
        /// The base class gets the order interception manager and outbound data provider from the
        /// same context. The shipping wave service and stock-up service are cast with "as", so
        /// these fields hold null whenever the resolved object is not of those exact classes.
        /// </summary>
        public ShippingWaveStoreStockupStrategy(Quantum.Framework.IWmsWorkContext unity) : base(unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager>(), unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.Provide.IOutboundProcessDataProvide>())
        {
            this.unity = unity;
            service = unity.Resolve<SCM.WMS7.Service.IService.IShippingWaveService>() as ShippingWaveService;
            stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            repo = unity.Resolve<CrudRepositoryBase>();
            ruleService = unity.Resolve<DistributeRuleService>();
            process = unity.Resolve<StockupProcessor>();
            relatedData = unity.Resolve<ShippingOrderRelatedData>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
        }

        //Cache Data
        private List<string> customerIds;

        /// <summary>
        /// The keys of skuOrderDetails once the wave lines are loaded. In pick-and-distribution
        /// mode, SKUs without replenishment settings are removed from it, which also narrows the
        /// later replenishment query.
        /// </summary>
        private List<string> allSkuIds;
        private List<customer> customers;
        /// <summary>
        /// Loaded in GenerateStockupDetails from the constraint ids named by the SKUs'
        /// replenishment settings, and read by FilterPicLocation.
        /// </summary>
        private List<constraints_detail> constrainDetails;
        private List<string> locUsages;
        /// <summary>
        /// Inventory rows per SKU, filled by GetAllInvs and read back through GetCustomerSkuInvs
        /// during record generation. A SKU with no matching rows may have no key at all.
        /// </summary>
        private Dictionary<string, List<vinventory>> skuInvs;

        /// <summary>
        /// Total available quantity per SKU. DistributeByCustomer uses it as the pool to split, and
        /// CheckSkuReplenishment tests it for SKUs that lack replenishment settings.
        /// </summary>
        private Dictionary<string, SkuInv> skuInvSummarys;
        /// <summary>
        /// Eligible wave order lines grouped by SKU; its keys define the SKU set for the whole run.
        /// </summary>
        private Dictionary<string, List<v_shipping_detail_list>> skuOrderDetails;
        /// <summary>
        /// The same lines nested by SKU and then by customer, so each processor call gets exactly
        /// one customer's lines for one SKU.
        /// </summary>
        private Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>> skuCustomerOrderDetails;
        /// <summary>
        /// One customer's lines across all SKUs, handed to the stock-up generator.
        /// </summary>
        private Dictionary<string, List<v_shipping_detail_list>> customerOrderDetailMap;
        /// <summary>
        /// For each SKU, the quantity still held by other pending stock-up records, summed per
        /// location after allocated, picked and shipped quantity is taken off.
        /// </summary>
        private Dictionary<string, List<StockupUsedInfo>> otherStockupDetails;
        private readonly Type orderDetailType = typeof(v_shipping_detail_list);
        private readonly Type vinvType = typeof(vinventory);
        /// <summary>
        /// Order statuses that keep a line out of both the wave load and the order-pool query.
        /// </summary>
        private readonly List<int> invalidStatus = new List<int>(){(int)ShippingOrderStatus.Deleted, (int)ShippingOrderStatus.Stop};
        /// <summary>
        /// Records produced in this run. Stockup stops before status updates when this is null or
        /// empty.
        /// </summary>
        private List<shipping_stockup_detail> stockupDetails;
        /// <summary>
        /// A snapshot taken after the pick-then-sow path. It decides which generated records are
        /// updated rather than inserted.
        /// </summary>
        private List<shipping_stockup_detail> stockupDetailsHasComitted;
        private List<string> filterLocIds;
        /// <summary>
        /// Set on the first read of FilterLocIds, so the filter query runs at most once per
        /// instance, even when it yields null. Reset does not clear it.
        /// </summary>
        private bool isGenerateLocFilter = false;
        /// <summary>
        /// Highest existing stock-up line number per order line, keyed "|orderId|orderLineId|". It
        /// is shared with the processors and the generator so that new lines continue the
        /// numbering.
        /// </summary>
        private Dictionary<string,decimal> lineIdMap;
        /// <summary>
        /// Reading this evaluates FilterLocIds and may therefore run the location filter query. A
        /// non-null but empty list still counts as filtering, and it then removes every row.
        /// </summary>
        private bool IsFilterLoc => FilterLocIds != null;
        /// <summary>
        /// Always null for this strategy.
        /// </summary>
        public List<SyncResult> FailResults => null;

        /// <summary>
        /// A lazily built list of the location codes allowed by the wave template's location
        /// filter; null means the template has no filter rows.
        /// </summary>
        public List<string> FilterLocIds
        {
            get
            {
                if (!isGenerateLocFilter)
                {
                    isGenerateLocFilter = true;
                    filterLocIds = GenerateLocFilters();
                }
                return filterLocIds;
            }
        }
        private string WaveId => service.Order.WAVE_ID;

        private wave_template Template => service.Template;

        /// <summary>
        /// Looked up through the owner cache on every access, using the owner of the current wave
        /// order.
        /// </summary>
        private owner Owner => ownerInfo.GetOwner(service.Order.OWNER_ID);
        /// <summary>
        /// Gives the owner whose SKU master data applies: the owner's SKU_OWNER_ID when set,
        /// otherwise the owner itself. For example, owner O1 with an empty SKU_OWNER_ID gives O1;
        /// with SKU_OWNER_ID O9 it gives O9.
        /// </summary>
        private string SkuOwnerId
        {
            get
            {
                var own = Owner;
                if (string.IsNullOrEmpty(own.SKU_OWNER_ID))
                {
                    return own.OWNER_ID;
                }
                else
                {
                    return own.SKU_OWNER_ID;
                }
            }
        }

        /// <summary>
        /// Loaded from the customer table on the first read after GetSummaryDetailGroupCustomer has
        /// set customerIds. Before that, and after Reset, it returns null.
        /// </summary>
        public List<customer> Customers
        {
            get
            {
                if (customers == null && customerIds != null)
                {
                    customers = repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
                }
                return customers;
            }
        }

        /// <summary>
        /// Location usage codes taken from the template's comma-separated WAVE_STOCKUP_SCOPE. An
        /// empty scope gives an empty list, meaning no usage restriction. Entries are not trimmed,
        /// so "A, B" yields "A" and " B". The value stays null while Template is null.
        /// </summary>
        public List<string> LocUsages
        {
            get
            {
                if (locUsages == null && Template != null)
                {
                    if (!string.IsNullOrEmpty(Template.WAVE_STOCKUP_SCOPE))
                    {
                        locUsages = Template.WAVE_STOCKUP_SCOPE.Split(',').ToList();
                    }
                    else
                    {
                        locUsages = new List<string>();
                    }
                }
                return locUsages;
            }
        }

        /// <summary>
        /// Replenishment demand that processors reported beyond what stock-up could cover. It is
        /// rebuilt on each GenerateStockupDetails call and grouped per SKU replenishment setting.
        /// </summary>
        public List<ReplenishmentPreViewRequestDTO> ExceedStockupDetails { get; set; }


        /// <summary>
        /// Clears the customer and location-usage caches so that a later Stockup call on the same
        /// instance reloads them. The other caches are overwritten as the run proceeds.
        /// </summary>
        private void Reset()
        {
            customerIds = null;
            customers = null;
            locUsages = null;
        }

        /// <summary>
        /// Stock-up by store: the wave's lines distributed per customer, the stock-up lines saved,
        /// then the order and wave statuses, as the sibling strategies do.
        /// </summary>
        public void Stockup()
        {
            Reset();
            var detailsByCustomer = DistributeByCustomer();
            // Throws when no SKU received any quantity, so nothing below runs for an empty
            // distribution.
            CheckDistribute(detailsByCustomer);
            CreateStockupDetails(detailsByCustomer);
            // CreateStockupDetails has already committed by this point. With no records, no order
            // or wave status is changed.
            if (stockupDetails == null || stockupDetails.Count == 0)
            {
                return;
            }
            // Order statuses are updated before the wave status, and the final commit flushes
            // both.
            UpdateShippOrderStatus();
            stockupService.UpdateWaveStatusById(service.Order, service.AllOrderIds);
            unitofWork.Commit(true);
        }

        /// <summary>
        /// Moves each order that received new stock-up records through the stock-up processor.
        /// Related data for all wave orders is loaded once. Then, for each order id found in
        /// stockupDetails, that order is registered, its rows are attached, and the processor runs
        /// on that order's records. Operations and the commit follow the loop. Wave orders without
        /// new records are loaded but not processed.
        /// </summary>
        private void UpdateShippOrderStatus()
        {
            // When automatic change detection is off, it is switched on and the unit of work is
            // reset before entities are loaded. This lets edits made during processing be detected
            // when the commit saves.
            if (!unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
            {
                unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                unitofWork.Reset();
            }
            var orderIds = service.AllOrderIds;
            var orders = new List<shipping_order>();
            var orderProcesses = new List<shipping_process>();
            var orderProcsListss = new List<shipping_process_list>();
            var orderDetails = new List<shipping_order_detail>();
            // Fills the four lists for all wave orders; none of the remaining kinds of related
            // data is requested.
            relatedData.Fill(service.AllOrderIds, orders, orderProcesses, orderProcsListss, orderDetails, null, null, null, null, null, null, null, null, null, null, null, null);
            process.SetRelatedData(relatedData);
            // Status checks are ignored and auto-commit is off, so processing stays inside this
            // unit of work until the commit below.
            process.SetIsProcessIgnoreStatus(true);
            process.SetIsAutoCommit(false);
            process.BatchOperations();
            // One processor pass per shipping order. Each pass gets only that order's records and
            // its own order, process and detail rows.
            foreach (var group in stockupDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                var orderId = group.Key;
                relatedData.Register(orderId);
                relatedData.SetData(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId), orderProcesses.FirstOrDefault(n => n.ORDER_ID == orderId),
                    orderProcsListss.Where(n => n.ORDER_ID == orderId).ToList(), orderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList());
                process.SetProcessData(group.ToList());
                process.Exceute(group.Key);
            }
            process.Operations();
            unitofWork.Commit(true);
        }

        /// <summary>
        /// Builds the demand rows per customer and SKU and sets DISTRIBUTE_QTY on each from the
        /// SKU's free inventory. The calls must stay in this order. The wave load fills
        /// skuOrderDetails, customerIds and the nested maps. The SKU list and owner caches must
        /// exist before any lookup. GetOtherStockups and GetAllInvs fill otherStockupDetails,
        /// skuInvs and skuInvSummarys for the later steps.
        /// </summary>
        private List<WaveOrderStockupDetail> DistributeByCustomer()
        {
            var allDetails = new List<WaveOrderStockupDetail>();
            #region 填充库存
            var owner = Owner;
            // The template's distribute rule wins, otherwise the owner's is used; an empty result
            // throws.
            var distriRuleId = GetDistributeRuleId(owner);
            CheckDistributeRule(distriRuleId);
            var detailGroupCustomer = GetSummaryDetailGroupCustomer(WaveId);
            CheckCustomers();
            allSkuIds = skuOrderDetails.Keys.ToList();
            // Registering the rule makes ruleService.Detail available for the order-pool switch
            // below and prepares CalcDistributeQty.
            ruleService.RegisterRule(distriRuleId);
            // SKU and SKU rule records are cached for the SKU owner before GetSku and GetSkuRule
            // are called, both in the loop below and in GetAllInvs.
            ownerInfo.AddSkus(SkuOwnerId, allSkuIds.ToArray());
            ownerInfo.AddSkuRules(SkuOwnerId, allSkuIds.ToArray());
            // All eligible lines of the wave go through the base class's order interception before
            // any quantity is computed.
            this.InterceptOrder(skuOrderDetails.SelectMany(n => n.Value).ToList());
            // Stamps wave, owner and SKU owner on each demand row. It copies customer name and
            // priority, SKU name, pack and pallet quantity where those records exist; a missing
            // record leaves its fields as they were.
            foreach (var d in detailGroupCustomer)
            {
                var customerInfo = Customers.FirstOrDefault(n => n.CUSTOMER_ID == d.CUSTOMER_ID);
                var skuInfo = ownerInfo.GetSku(SkuOwnerId, d.SKU_ID);
                var skuRuleInfo = ownerInfo.GetSkuRule(SkuOwnerId, d.SKU_ID);
                d.WAVE_ID = service.Order.WAVE_ID;
                d.OWNER_ID = Owner.OWNER_ID;
                d.SKU_OWNER_ID = SkuOwnerId;
                if (customerInfo != null)
                {
                    d.CUSTOMER_NAME = customerInfo.CUSTOMER_NAME;
                    d.ORDER_PRIOR = customerInfo.ORDER_PRIOR;
                }
                if (skuInfo != null)
                {
                    d.SKU_NAME = skuInfo.SKU_NAME;
                    d.PACK_ID = skuInfo.PACK_ID;
                }
                if (skuRuleInfo != null)
                {
                    d.PALLET_QTY = skuRuleInfo.PALLET_QTY;
                }
            }
            List<SkuUsed> orderPoolInfos = null;
            // When the distribute rule counts the order pool, open lines of the same owner and
            // SKUs add to the demand. These are lines on no wave, not manual stock-up, and not
            // deleted or stopped. They are summed per customer and SKU in the database.
            if (ruleService.Detail.IS_CONTAINS_ORDERPOOL == "Y")
            {
                orderPoolInfos = repo.GetQueryableByQuery<v_shipping_detail_list>(n => n.OWNER_ID == owner.OWNER_ID && allSkuIds.Contains(n.SKU_ID) &&
                   !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.IS_WAVE == "N" && n.IS_MANUAL_STOCKUP == "N" &&
                   n.ORIGINAL_QTY > n.STOCKUP_QTY).GroupBy(n => new { n.CUSTOMER_ID, n.SKU_ID })
                   .Select(n => new SkuUsed()
                   {
                       SKU_ID = n.Key.SKU_ID,
                       ORIGINAL_QTY = n.Sum(m => m.ORIGINAL_QTY),
                       STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY),
                       DISTRIBUTED_QTY = n.Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY)
                   }).ToList();
            }
            var otherStockups = GetOtherStockups(owner, allSkuIds);
            // SKUs without any inventory summary are absent from this map and get no distribution.
            var allInvDetails = GetAllInvs(detailGroupCustomer, owner, allSkuIds).ToDictionary(n => n.SKU_ID, n => n);
            var customerSkuDetails = detailGroupCustomer.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var skuId in allSkuIds)
            {
                if (customerSkuDetails.ContainsKey(skuId))
                {
                    var skuQtyGroup = customerSkuDetails[skuId];
                    if (allInvDetails.ContainsKey(skuId))
                    {
                        var invInfo = allInvDetails[skuId];
                        //计算分配
                        foreach (var orderCustomer in skuQtyGroup)
                        {
                            // Caps the distributed quantity at the stocked-up quantity. Example:
                            // STOCKUP 5 and DISTRIBUTED 8 give 5; STOCKUP 5 and DISTRIBUTED 3 stay
                            // at 3. A null STOCKUP_QTY makes the comparison false, so
                            // DISTRIBUTED_QTY is kept.
                            orderCustomer.DISTRIBUTED_QTY = (orderCustomer.STOCKUP_QTY <= orderCustomer.DISTRIBUTED_QTY) ? orderCustomer.STOCKUP_QTY : orderCustomer.DISTRIBUTED_QTY;
                        }
                        // Open demand for the SKU, summed over customers. Example: customer A with
                        // original 10 and distributed 5, plus customer B with original 4 and
                        // distributed 0, gives 9. A row with a null original or distributed
                        // quantity contributes nothing.
                        decimal? orderQty = skuQtyGroup.Sum(s => (s.ORIGINAL_QTY - s.DISTRIBUTED_QTY));
                        if (orderPoolInfos != null && orderPoolInfos.Count > 0)
                        {
                            var orderPoolInfo = orderPoolInfos.FirstOrDefault(n => n.SKU_ID == skuId);
                            if (orderPoolInfo != null)
                            {
                                // Each pool entry for the SKU contributes its stocked-up minus
                                // distributed quantity, clamped at zero, and the sum is added to
                                // the SKU's demand.
                                var orderPoolQty = orderPoolInfos.Where(n => n.SKU_ID == skuId).Sum(n => GetValidStockupQty(n.STOCKUP_QTY, n.DISTRIBUTED_QTY));
                                orderQty = orderQty + orderPoolQty;
                                // Every customer row of the SKU has the SKU's whole demand added
                                // to ORDERPOOL_QTY, not its own share. Both branches do this,
                                // whether or not the SKU has pool entries.
                                skuQtyGroup.ForEach(s => { s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty); });
                            }
                            else
                            {
                                skuQtyGroup.ForEach(s => { s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty); });
                            }
                        }
                        // Free quantity starts as the SKU's summed available quantity, with null
                        // treated as zero.
                        decimal invQty = invInfo.AVAILABLE_QTY.GetValueOrDefault();
                        var otherStockup = otherStockups.FirstOrDefault(n => n.SKU_ID == skuId);
                        if (otherStockup != null)
                        {
                            // Other pending stock-ups hold their stocked-up quantity, since their
                            // distributed quantity is always 0 here. That amount and invQty are
                            // passed to CommonMethod.GetDecReduce.
                            var otherStockupVal = GetValidStockupQty(otherStockup.STOCKUP_QTY, otherStockup.DISTRIBUTED_QTY);
                            invQty = CommonMethod.GetDecReduce(new decimal?(invQty), new decimal?(otherStockupVal));
                        }
                        // A SKU with nothing left after other stock-ups gets no distribution and
                        // is left out of the result.
                        if (invQty > 0)
                        {
                            // Keyed by demand row so that each computed DISTRIBUTE_QTY can be
                            // copied back to the row it came from.
                            var orderInfos = skuQtyGroup.ToDictionary(n => n, n => new DistributeDetailQueryDTO()
                            {
                                ORDER_QTY = n.ORIGINAL_QTY.GetValueOrDefault(),
                                DISTRIBUTED_QTY = n.DISTRIBUTED_QTY.GetValueOrDefault(),
                                OWNER_ID = n.OWNER_ID,
                                SKU_OWNER_ID = n.SKU_OWNER_ID,
                                SKU_ID = n.SKU_ID,
                                ORDER_DATE = n.ORDER_DATE,
                                PACK_ID = n.PACK_ID,
                                ORDER_PRIOR = n.ORDER_PRIOR,
                                SKU_NAME = n.SKU_NAME,
                                CUSTOMER_ID = n.CUSTOMER_ID,
                                CUSTOMER_NAME = n.CUSTOMER_NAME
                            });
                            // The rule service fills DISTRIBUTE_QTY on each DTO from the free
                            // quantity; the third argument is passed as given.
                            ruleService.CalcDistributeQty(CommonMethod.GetDecValue(new decimal?(invQty)), orderInfos.Values.ToList(), "3");
                            foreach (var o in orderInfos)
                            {
                                o.Key.DISTRIBUTE_QTY = o.Value.DISTRIBUTE_QTY;
                            }
                            // Only rows of SKUs that reached this point are returned.
                            allDetails.AddRange(skuQtyGroup);
                        }
                    }
                }
            }
            return allDetails;
        }
        #endregion

        //计算分配空数
        private decimal GetValidStockupQty(decimal? stockupQty, decimal? distributedQty)
        {
            // Gives the remaining stocked-up quantity, never negative: 6 and 2 give 4, 5 and 8
            // give 0, and a null on either side gives 0.
            decimal stockQty = (stockupQty - distributedQty) ?? 0;
            return stockQty > 0 ? stockQty : 0;
        }


        /// <summary>
        /// Produces the run's stock-up records in two stages and commits them. The mode-specific
        /// overload fills stockupDetails first. The generator then builds the list to save from the
        /// template, customers, per-customer lines, line numbers and those records. Records already
        /// committed by the pick-then-sow path are updated, not inserted. If there are fewer of
        /// them than generated records, each is refilled, updated and removed from the generated
        /// list; otherwise nothing new is inserted.
        /// </summary>
        private void CreateStockupDetails(List<WaveOrderStockupDetail> detailsByCustomer)
        {
            CreateStockupDetails(detailsByCustomer, Template.WAVE_OPERATION_MODE);
            // Only GenerateStockupDetails fills lineIdMap, so on the pick-then-sow path the
            // generator receives an empty map.
            if (lineIdMap == null)lineIdMap = new Dictionary<string, decimal>();
            var generator = ShippingWaveStockupGenerateManager.CreateInstance(unity, Template, Customers, customerOrderDetailMap, lineIdMap, stockupDetails);
            var detailsTobeCreated = generator.Generate();
            if (stockupDetailsHasComitted != null && stockupDetailsHasComitted.Count > 0)
            {
                if (stockupDetailsHasComitted.Count < detailsTobeCreated.Count)
                {
                    foreach (var item in stockupDetailsHasComitted)
                    {
                        CommonMethod.AutoFillModelData(item, unity, true, true, null);
                        repo.Update(item);
                        detailsTobeCreated.Remove(item);
                    }
                }
                else
                {
                    detailsTobeCreated = new List<shipping_stockup_detail>();
                }
            }
            if (detailsTobeCreated.Count > 0)
            {
                // New records get their common fields filled before they are added to the context.
                detailsTobeCreated.ForEach(f => { CommonMethod.AutoFillModelData(f, unity, true, true, null); });
                unitofWork.DataContext.shipping_stockup_detail.AddRange(detailsTobeCreated);
                // When the generator returned the very list object held in stockupDetails, nothing
                // is merged. Otherwise the new records join stockupDetails, which Stockup and
                // UpdateShippOrderStatus read next.
                if (stockupDetails != detailsTobeCreated)
                {
                    if (stockupDetails.Count == 0)
                    {
                        stockupDetails = detailsTobeCreated;
                    }
                    else
                    {
                        stockupDetails.AddRange(detailsTobeCreated);
                    }
                }
            }
            unitofWork.Commit(true);
        }

        /// <summary>
        /// Chooses how records are built from the template's operation mode. PICKANDDISTRIBUTION,
        /// in any letter case, uses replenishment-driven processors for SKUs that have
        /// replenishment settings. Any other mode, including null, hands the demand rows to the
        /// shipping wave service's pick-then-sow routine.
        /// </summary>
        private void CreateStockupDetails(List<WaveOrderStockupDetail> detailsByCustomer, string operationMode)
        {
            if ("PICKANDDISTRIBUTION".Equals(operationMode, StringComparison.OrdinalIgnoreCase))
            {
                // SKUs whose replenishment list is null or empty cannot go through the processors.
                var skuReps = ownerInfo.GetSkuReplenishments(SkuOwnerId, allSkuIds.ToArray());
                var noRepSkuIds = skuReps.Where(n => n.Value == null || n.Value.Count == 0).Select(n => n.Key).ToList();
                // Must run before allSkuIds is shrunk below, because it compares the number of
                // missing SKUs with the full SKU count.
                CheckSkuReplenishment(noRepSkuIds, detailsByCustomer);
                List<WaveOrderStockupDetail> othersDetails = null;
                if (noRepSkuIds.Count > 0)
                {
                    //剔除
                    var details = new List<WaveOrderStockupDetail>();
                    // Splits the rows into those for SKUs without settings, kept in othersDetails,
                    // and the rest, which continue here.
                    foreach (var ss in detailsByCustomer.GroupBy(n => noRepSkuIds.Contains(n.SKU_ID)))
                    {
                        if (ss.Key == true)
                        {
                            othersDetails = ss.ToList();
                        }
                        else
                        {
                            details.AddRange(ss.ToList());
                        }
                    }
                    detailsByCustomer = details;
                }
                // Removing these SKUs from allSkuIds also keeps them out of
                // GetUnConfirmReplenishments.
                foreach (var noRepSkuId in noRepSkuIds)
                {
                    skuReps.Remove(noRepSkuId);
                    allSkuIds.Remove(noRepSkuId);
                }
                var stockupDetailsTobeAdded = GenerateStockupDetails(detailsByCustomer, skuReps);
                stockupDetails = stockupDetailsTobeAdded;
                // When neither LPN split nor the replenishment check is "Y", processor-built
                // records are saved and committed at once. The SKUs without settings then go
                // through pick-then-sow by a recursive call. If either flag is "Y", rows of those
                // SKUs get no records.
                if (!"Y".Equals(Template.IS_LPN_SPLIT) && !"Y".Equals(Template.IS_CHECK_REPLENISHMENT) && othersDetails != null && othersDetails.Count > 0)
                {
                    stockupDetailsTobeAdded.ForEach(f => { CommonMethod.AutoFillModelData(f, unity, true, true, null); });
                    unitofWork.DataContext.shipping_stockup_detail.AddRange(stockupDetailsTobeAdded);
                    unitofWork.Commit(true);
                    CreateStockupDetails(othersDetails, "PICKTHENSOW");
                }
            }
            else
            {
                // Records from the shipping wave service are appended to any from the first path,
                // and the combined list is kept as already committed.
                var stockups = service.StockupByPickThenShow(detailsByCustomer);
                if (stockupDetails == null)
                {
                    stockupDetails = stockups;
                }
                else
                {
                    stockupDetails.AddRange(stockups);
                }
                stockupDetailsHasComitted = new List<shipping_stockup_detail>(stockupDetails);
            }
        }

        /// <summary>
        /// Handed to the processors as a callback. It delegates to the service with the constraint
        /// details loaded in GenerateStockupDetails and the SKU's replenishment settings.
        /// </summary>
        private List<string> FilterPicLocation(List<v_shipping_detail_list> detail, string skuId)
        {
            return service.FilterPicLocation(detail, constrainDetails, ownerInfo.GetSkuReplenishment(SkuOwnerId, skuId));
        }

        /// <summary>
        /// Builds stock-up records for SKUs that have replenishment settings. It first loads the
        /// referenced constraint details, the locations of all loaded inventory, open
        /// replenishments and the current highest line number per order line. Then, for each SKU
        /// with order lines and at least one inventory row, a set of processors runs over every
        /// customer row. newDetails is handed to the processor builder and returned, and
        /// over-demand is collected into ExceedStockupDetails.
        /// </summary>
        private List<shipping_stockup_detail> GenerateStockupDetails(List<WaveOrderStockupDetail> detailsByCustomer, Dictionary<string, List<sku_replenishment>> skuReps)
        {
            var constrainIds = skuReps.SelectMany(s => s.Value).Select(n => n.CONSTRAINT_ID).Distinct().Where(n => !string.IsNullOrEmpty(n)).ToList();
            if (constrainIds.Count > 0)
            {
                constrainDetails = repo.GetByQuery<constraints_detail>(q => constrainIds.Contains(q.CONSTRAINT_ID));
            }
            else
            {
                constrainDetails = new List<constraints_detail>();
            }
            var detailMap = new Dictionary<string, List<SkuStockupInfos>>();
            // This is the inventory read by GetAllInvs, so this method must run after it.
            var customerSkuInvs = GetCustomerSkuInvs();
            var allInvs = customerSkuInvs.SelectMany(n => n.Value).Select(n => n.LOC).Distinct().ToList();
            var allLocs = repo.GetByQuery<location>(n => allInvs.Contains(n.LOC));
            var locationRelatedData = this.unity.Resolve<LocationRelatedData>();
            // Location data is initialised with every location that holds loaded inventory; only
            // StorageLoc locations are passed to the processors.
            locationRelatedData.Init(allLocs);
            var locs = allLocs.Where(n => n.LOC_USAGE_SC == "StorageLoc").ToList();
            var replenishments = GetUnConfirmReplenishments();
            var orderIds = service.AllOrderIds;
            var orderIdPairLineIds = unitofWork.DataContext.shipping_stockup_detail.Where(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID })
           .Select(n => new { SHIPPING_ORDER_ID = n.Key.SHIPPING_ORDER_ID, ORDER_LINE_ID = n.Key.ORDER_LINE_ID, LINE_ID = n.Max(m => m.LINE_ID) }).ToList().ToDictionary(n => string.Format("|{0}|{1}|", n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID), n => Math.Floor(n.LINE_ID));
            this.lineIdMap = orderIdPairLineIds;
            var newDetails = new List<shipping_stockup_detail>();
            this.ExceedStockupDetails = new List<ReplenishmentPreViewRequestDTO>();
            foreach (var detailGroup in detailsByCustomer.GroupBy(n => n.SKU_ID))
            {
                var skuId = detailGroup.Key;
                if (skuCustomerOrderDetails.ContainsKey(skuId))
                {
                    List<vinventory> allocatedInventories = null;
                    if (customerSkuInvs.ContainsKey(skuId))
                    {
                        allocatedInventories = customerSkuInvs[skuId];
                    }
                    if (allocatedInventories != null && allocatedInventories.Count >= 1)
                    {
                        // The pending quantity per location held by other stock-ups for this SKU,
                        // or an empty list when there is none.
                        var otherStockupDetail = (otherStockupDetails.ContainsKey(skuId) ? otherStockupDetails[skuId] : null) ?? new List<StockupUsedInfo>();
                        // The builder receives the repository, template, track filter fields,
                        // shared line map, owner cache, output list, this SKU's open
                        // replenishments, the location callback, storage locations and the
                        // stock-up rule. The two false values and two nulls are passed as given.
                        var skuProcessors = ShippingWaveStockupProcessorBuilder.Build(repo, Template, service.StockupRuleTrackFilters.Select(n => n.FIELD_ID).ToList(), lineIdMap,
                              ownerInfo, newDetails, SkuOwnerId, replenishments.Where(n => n.SKU_ID == skuId).ToList(), FilterPicLocation, locs, false, false, null, null, service.StockupRule);
                        var customerOrderDetails = skuCustomerOrderDetails[skuId];
                        var skuCustomerStockupDetail = new Dictionary<string, List<shipping_stockup_detail>>();
                        // All processors for the SKU share one dictionary through InitSameSku.
                        foreach (var p in skuProcessors)
                        {
                            p.InitSameSku(skuCustomerStockupDetail);
                        }
                        // A customer row with no lines for this SKU gets an empty list, and every
                        // processor sees the rows in the same order.
                        foreach (var item in detailGroup)
                        {
                            List<v_shipping_detail_list> orderDetailsByCustomer = null;
                            if (customerOrderDetails.ContainsKey(item.CUSTOMER_ID))
                            {
                                orderDetailsByCustomer = customerOrderDetails[item.CUSTOMER_ID];
                            }
                            else
                            {
                                orderDetailsByCustomer = new List<v_shipping_detail_list>();
                            }
                            foreach (var p in skuProcessors)
                            {
                                p.Build(item, orderDetailsByCustomer, allocatedInventories, otherStockupDetail);
                            }
                        }

                        foreach (var p in skuProcessors)
                        {
                            // Over-demand entries are grouped by replenishment setting, with
                            // quantities summed and the priority taken from the first entry.
                            // Example: two entries for one setting with 4 and 6 give one request
                            // of 10.
                            if (p.Exceeds != null && p.Exceeds.Count > 0)
                            {
                                this.ExceedStockupDetails.AddRange(p.Exceeds.GroupBy(n => n.SkuRep)
                                    .Select(n => new ReplenishmentPreViewRequestDTO() { SkuRep = n.Key, Priority = n.First().Priority,RepTaskQty=n.Sum(m=>m.RepTaskQty)}));
                            }
                        }
                    }
                }
            }
            return newDetails;
        }

        /// <summary>
        /// Returns replenishments of the owner and the remaining SKUs whose status is still New,
        /// Get or Assign, matched by status name.
        /// </summary>
        private List<replenishment> GetUnConfirmReplenishments()
        {
            var ownerId = Owner.OWNER_ID;
            var replenishmentStatus = new string[]{ReplenishmentStatus.New.ToString(), ReplenishmentStatus.Get.ToString(), ReplenishmentStatus.Assign.ToString(),};
            var replenishments = repo.GetByQuery<replenishment>(n => replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == ownerId && allSkuIds.Contains(n.SKU_ID));
            return replenishments;
        }

        /// <summary>
        /// Acts only when the template's replenishment check is "Y". It throws, listing every SKU
        /// that lacks settings, when their count equals the SKU count. Otherwise it throws for the
        /// first SKU without settings that still has positive available quantity. SKUs without
        /// settings and with no available stock pass.
        /// </summary>
        private void CheckSkuReplenishment(List<string> noRepSkuIds, List<WaveOrderStockupDetail> detailsByCustomer)
        {
            //补货检查
            if ("Y".Equals(Template.IS_CHECK_REPLENISHMENT))
            {
                if (noRepSkuIds.Count == allSkuIds.Count)
                {
                    throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_000001"), string.Join(",", noRepSkuIds))));
                }
                foreach (var noRepSkuId in noRepSkuIds)
                {
                    if (skuInvSummarys.ContainsKey(noRepSkuId))
                    {
                        if (skuInvSummarys[noRepSkuId].AVAILABLE_QTY.GetValueOrDefault() > 0)
                        {
                            throw new BusinessException(C.R(string.Format(C.R("ShippingWaveStockupModeStrategy_000001"), noRepSkuId)));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// An empty distribution stops the run with a business error before any stock-up record is
        /// created.
        /// </summary>
        private void CheckDistribute(List<WaveOrderStockupDetail> detailsByCustomer)
        {
            if (detailsByCustomer == null || detailsByCustomer.Count == 0)
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000002"));
            }
        }

        /// <summary>
        /// Narrows the pending stock-up query by lot attributes. For each recognised name (LPN_ID,
        /// CASE_ID, EXTERNAL_LOT, LOT_ATTR01 to LOT_ATTR15), it adds a Contains condition with the
        /// distinct values found on the order lines; unrecognised names add nothing. Example: lines
        /// with LOT_ATTR01 "A", "A" and "B" add LOT_ATTR01 in {A, B}. Null values stay in the list,
        /// and the line list must be non-null whenever attributes are given.
        /// </summary>
        private static void SetLambdaQuery(List<v_shipping_detail_list> shipping_detail_list, List<string> stockupLotAttr, DefaultLambdaExpression<shipping_stockup_detail> lambda)
        {
            // With no attributes, the base expression is used unchanged.
            if (stockupLotAttr == null || stockupLotAttr.Count < 1)
            {
                return;
            }
            //循环设置查询值
            foreach (var lotAttr in stockupLotAttr)
            {
                if (lotAttr == "LPN_ID")
                {
                    var batchLpn = shipping_detail_list.Select(s => s.LPN_ID).Distinct().ToList();
                    if (batchLpn != null && batchLpn.Count > 0)
                        lambda.Contains("LPN_ID", batchLpn);
                }
                else if (lotAttr == "CASE_ID")
                {
                    var batchCaseId = shipping_detail_list.Select(s => s.CASE_ID).Distinct().ToList();
                    if (batchCaseId != null && batchCaseId.Count > 0)
                        lambda.Contains("CASE_ID", batchCaseId);
                }
                else if (lotAttr == "EXTERNAL_LOT")
                {
                    var batchExternalLot = shipping_detail_list.Select(s => s.EXTERNAL_LOT).Distinct().ToList();
                    if (batchExternalLot != null && batchExternalLot.Count > 0)
                        lambda.Contains("EXTERNAL_LOT", batchExternalLot);
                }
                else if (lotAttr == "LOT_ATTR01")
                {
                    var batchLotAttr01 = shipping_detail_list.Select(s => s.LOT_ATTR01).Distinct().ToList();
                    if (batchLotAttr01 != null && batchLotAttr01.Count > 0)
                        lambda.Contains("LOT_ATTR01", batchLotAttr01);
                }
                else if (lotAttr == "LOT_ATTR02")
                {
                    var batchLotAttr02 = shipping_detail_list.Select(s => s.LOT_ATTR02).Distinct().ToList();
                    if (batchLotAttr02 != null && batchLotAttr02.Count > 0)
                        lambda.Contains("LOT_ATTR02", batchLotAttr02);
                }
                else if (lotAttr == "LOT_ATTR03")
                {
                    var batchLotAttr03 = shipping_detail_list.Select(s => s.LOT_ATTR03).Distinct().ToList();
                    if (batchLotAttr03 != null && batchLotAttr03.Count > 0)
                        lambda.Contains("LOT_ATTR03", batchLotAttr03);
                }
                else if (lotAttr == "LOT_ATTR04")
                {
                    var batchLotAttr04 = shipping_detail_list.Select(s => s.LOT_ATTR04).Distinct().ToList();
                    if (batchLotAttr04 != null && batchLotAttr04.Count > 0)
                        lambda.Contains("LOT_ATTR04", batchLotAttr04);
                }
                else if (lotAttr == "LOT_ATTR05")
                {
                    var batchLotAttr05 = shipping_detail_list.Select(s => s.LOT_ATTR05).Distinct().ToList();
                    if (batchLotAttr05 != null && batchLotAttr05.Count > 0)
                        lambda.Contains("LOT_ATTR05", batchLotAttr05);
                }
                else if (lotAttr == "LOT_ATTR06")
                {
                    var batchLotAttr06 = shipping_detail_list.Select(s => s.LOT_ATTR06).Distinct().ToList();
                    if (batchLotAttr06 != null && batchLotAttr06.Count > 0)
                        lambda.Contains("LOT_ATTR06", batchLotAttr06);
                }
                else if (lotAttr == "LOT_ATTR07")
                {
                    var batchLotAttr07 = shipping_detail_list.Select(s => s.LOT_ATTR07).Distinct().ToList();
                    if (batchLotAttr07 != null && batchLotAttr07.Count > 0)
                        lambda.Contains("LOT_ATTR07", batchLotAttr07);
                }
                else if (lotAttr == "LOT_ATTR08")
                {
                    var batchLotAttr08 = shipping_detail_list.Select(s => s.LOT_ATTR08).Distinct().ToList();
                    if (batchLotAttr08 != null && batchLotAttr08.Count > 0)
                        lambda.Contains("LOT_ATTR08", batchLotAttr08);
                }
                else if (lotAttr == "LOT_ATTR09")
                {
                    var batchLotAttr09 = shipping_detail_list.Select(s => s.LOT_ATTR09).Distinct().ToList();
                    if (batchLotAttr09 != null && batchLotAttr09.Count > 0)
                        lambda.Contains("LOT_ATTR09", batchLotAttr09);
                }
                else if (lotAttr == "LOT_ATTR10")
                {
                    var batchLotAttr10 = shipping_detail_list.Select(s => s.LOT_ATTR10).Distinct().ToList();
                    if (batchLotAttr10 != null && batchLotAttr10.Count > 0)
                        lambda.Contains("LOT_ATTR10", batchLotAttr10);
                }
                else if (lotAttr == "LOT_ATTR11")
                {
                    var batchLotAttr11 = shipping_detail_list.Select(s => s.LOT_ATTR11).Distinct().ToList();
                    if (batchLotAttr11 != null && batchLotAttr11.Count > 0)
                        lambda.Contains("LOT_ATTR11", batchLotAttr11);
                }
                else if (lotAttr == "LOT_ATTR12")
                {
                    var batchLotAttr12 = shipping_detail_list.Select(s => s.LOT_ATTR12).Distinct().ToList();
                    if (batchLotAttr12 != null && batchLotAttr12.Count > 0)
                        lambda.Contains("LOT_ATTR12", batchLotAttr12);
                }
                else if (lotAttr == "LOT_ATTR13")
                {
                    var batchLotAttr13 = shipping_detail_list.Select(s => s.LOT_ATTR13).Distinct().ToList();
                    if (batchLotAttr13 != null && batchLotAttr13.Count > 0)
                        lambda.Contains("LOT_ATTR13", batchLotAttr13);
                }
                else if (lotAttr == "LOT_ATTR14")
                {
                    var batchLotAttr14 = shipping_detail_list.Select(s => s.LOT_ATTR14).Distinct().ToList();
                    if (batchLotAttr14 != null && batchLotAttr14.Count > 0)
                        lambda.Contains("LOT_ATTR14", batchLotAttr14);
                }
                else if (lotAttr == "LOT_ATTR15")
                {
                    var batchLotAttr15 = shipping_detail_list.Select(s => s.LOT_ATTR15).Distinct().ToList();
                    if (batchLotAttr15 != null && batchLotAttr15.Count > 0)
                        lambda.Contains("LOT_ATTR15", batchLotAttr15);
                }
            }
        }

        /// <summary>
        /// Lowers each record's STOCKUP_QTY in place by the quantity already allocated, picked or
        /// shipped on pick records with the same order, order line and location, clamped at zero.
        /// Example: stocked up 10 against pick rows with allocated 3 and picked 2 gives 5; 12
        /// against 10 gives 0.
        /// </summary>
        public void CalcValidOtherStockupDetails(List<shipping_stockup_detail> otherStockupInfo)
        {
            if (otherStockupInfo.Count > 0)
            {
                var osiids = otherStockupInfo.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();
                var osilineids = otherStockupInfo.Select(s => s.ORDER_LINE_ID).Distinct().ToList();
                // The database query matches any listed order id with any listed line id; the loop
                // below narrows this to exact order, line and location.
                var shippingPickInfo = repo.GetByQuery<shipping_pick_detail>(q => osiids.Contains(q.SHIPPING_ORDER_ID) && osilineids.Contains(q.ORDER_LINE_ID));
                if (shippingPickInfo.Count > 0)
                {
                    //减去已拣货以及已出库的数量
                    foreach (shipping_stockup_detail osiitem in otherStockupInfo)
                    {
                        var pickQty = shippingPickInfo.Where(w => w.SHIPPING_ORDER_ID == osiitem.SHIPPING_ORDER_ID
                                                     && w.ORDER_LINE_ID == osiitem.ORDER_LINE_ID && w.LOC == osiitem.LOC).Sum(n => (n.ALLOCATED_QTY ?? 0) + (n.PICKED_QTY ?? 0) + (n.SHIPPED_QTY ?? 0));
                        if (pickQty != null)
                        {
                            if (pickQty > osiitem.STOCKUP_QTY)
                            {
                                osiitem.STOCKUP_QTY = 0;
                            }
                            else
                            {
                                osiitem.STOCKUP_QTY = osiitem.STOCKUP_QTY - pickQty;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Works out the quantity held by other pending stock-ups for the run's SKUs. It fills
        /// otherStockupDetails per location and returns one SkuUsed per SKU with DISTRIBUTED_QTY 0,
        /// so GetValidStockupQty yields the remaining stocked-up quantity. When inventory filters
        /// are configured, the filter field names also serve as lot attributes matched against this
        /// wave's lines. Otherwise every pending record of the owner and SKUs counts.
        /// </summary>
        private List<SkuUsed> GetOtherStockups(owner owner, List<string> skuIds)
        {
            otherStockupDetails = new Dictionary<string, List<StockupUsedInfo>>();
            var skuUseState = new List<SkuUsed>();
            if (service.StockupRuleHasInvFilter)
            {
                #region 计算分配优先级高的工单
                var otherFilterColumns = service.StockupRuleInvFilters.Select(n => n.FIELD_ID).ToList();
                // Above 100 SKUs, one query covers all SKUs and all wave lines, and only SKUs with
                // records get entries. Otherwise there is one query per SKU with that SKU's lines,
                // which gives every SKU an entry, possibly empty.
                if (skuIds.Count > 100)//以便减少sql查询的量
                {
                    var allOtherOrderDetails = GetOtherStockupDetail(skuIds, skuOrderDetails.SelectMany(n => n.Value).ToList(), otherFilterColumns).ToList();
                    foreach (var group in Filters(allOtherOrderDetails).GroupBy(n => n.SKU_ID))
                    {
                        var skuId = group.Key;
                        var groupDetails = group.ToList();
                        CalcValidOtherStockupDetails(groupDetails);
                        var groupStockupDetails = groupDetails.GroupBy(n => n.LOC);
                        otherStockupDetails.Add(skuId, groupStockupDetails.Select(n => new StockupUsedInfo() { LOC = n.Key, STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY).GetValueOrDefault() }).ToList());
                        skuUseState.Add(new SkuUsed() { SKU_ID = skuId, DISTRIBUTED_QTY = 0, STOCKUP_QTY = groupDetails.Sum(n => n.STOCKUP_QTY).GetValueOrDefault() });
                    }
                }
                else
                {
                    foreach (var skuId in skuIds)
                    {
                        var skuOrderDetail = skuOrderDetails[skuId];

                        var groupDetails = Filters(GetOtherStockupDetail(new List<string> { skuId }, skuOrderDetail, otherFilterColumns).ToList());
                        CalcValidOtherStockupDetails(groupDetails);
                        var groupStockupDetails = groupDetails.GroupBy(n => n.LOC);
                        otherStockupDetails.Add(skuId, groupStockupDetails.Select(n => new StockupUsedInfo() { LOC = n.Key, STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY).GetValueOrDefault() }).ToList());
                        skuUseState.Add(new SkuUsed() { SKU_ID = skuId, DISTRIBUTED_QTY = 0, STOCKUP_QTY = groupDetails.Sum(n => n.STOCKUP_QTY).GetValueOrDefault() });
                    }
                }

                #endregion
            }
            else
            {
                #region 全量获取已备货未拣货的工单
                // Selects statuses 10 and 20 with positive quantity, the same condition
                // GetOtherStockupDetail uses, and then applies the location filter.
                var otherStockupDetail = Filters(repo.GetByQuery<shipping_stockup_detail>(n => n.OWNER_ID == owner.OWNER_ID && skuIds.Contains(n.SKU_ID)
               && new int[] { 10, 20 }.Contains(n.STOCKUP_STATUS_SC) && n.STOCKUP_QTY > 0));
                if (otherStockupDetail.Count > 0)
                {
                    CalcValidOtherStockupDetails(otherStockupDetail);
                    foreach (var group in otherStockupDetail.GroupBy(n => n.SKU_ID))
                    {
                        var skuId = group.Key;
                        var groupDetails = group.ToList();
                        var groupStockupDetails = groupDetails.GroupBy(n => n.LOC);
                        otherStockupDetails.Add(skuId, groupStockupDetails.Select(n => new StockupUsedInfo() { LOC = n.Key, STOCKUP_QTY = n.Sum(m => m.STOCKUP_QTY).GetValueOrDefault() }).ToList());
                        skuUseState.Add(new SkuUsed() { SKU_ID = skuId, DISTRIBUTED_QTY = 0, STOCKUP_QTY = groupDetails.Sum(n => n.STOCKUP_QTY).GetValueOrDefault() });
                    }
                }
                #endregion
            }
            return skuUseState;
        }

        /// <summary>
        /// Returns skuInvs as filled by GetAllInvs; the result is null if that has not run.
        /// </summary>
        private Dictionary<string, List<vinventory>> GetCustomerSkuInvs()
        {
            return skuInvs;
        }

        /// <summary>
        /// Loads inventory for the run's SKUs into skuInvs, sets skuInvSummarys to each SKU's
        /// summed available quantity, and returns the summaries. Each SKU's allocate and rotation
        /// rule ids come from its SKU rule, falling back to the owner's. There are three paths.
        /// With stock-up rule inventory filters, inventory is matched to the wave lines' values.
        /// Otherwise, if any rules are found, SKUs are grouped by rule combination. With no rules,
        /// all SKUs are read in one query.
        /// </summary>
        private List<SkuInv> GetAllInvs(List<WaveOrderStockupDetail> detailGroupCustomer, owner owner, List<string> skuIds)
        {
            var skuRuleIdInfos = new Dictionary<string, SkuRuleIdInfo>();
            List<allocate_rule_detail> allocateRules = null;
            List<rotation_rule_detail> rotationRules = null;
            var allocateRuleIds = new List<string>();
            var rotationRuleIds = new List<string>();
            foreach (var skuId in skuIds)
            {
                var skuRuleInfo = ownerInfo.GetSkuRule(SkuOwnerId, skuId);
                string allocateRuleId = null;
                // Example: a SKU rule without an allocate rule and an owner with allocate rule AR1
                // gives AR1; if both are empty the result is null.
                if (!string.IsNullOrEmpty(skuRuleInfo.ALLOCATE_RULE_ID))
                {
                    allocateRuleId = skuRuleInfo.ALLOCATE_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(Owner.ALLOCATE_RULE_ID))
                {
                    allocateRuleId = Owner.ALLOCATE_RULE_ID;
                }
                string rotationRuleId = null;
                if (!string.IsNullOrEmpty(skuRuleInfo.ROTATION_RULE_ID))
                {
                    rotationRuleId = skuRuleInfo.ROTATION_RULE_ID;
                }
                else if (!string.IsNullOrEmpty(Owner.ROTATION_RULE_ID))
                {
                    rotationRuleId = Owner.ROTATION_RULE_ID;
                }
                if (!string.IsNullOrEmpty(allocateRuleId) && !allocateRuleIds.Contains(allocateRuleId))
                {
                    allocateRuleIds.Add(allocateRuleId);
                }
                if (!string.IsNullOrEmpty(rotationRuleId) && !rotationRuleIds.Contains(rotationRuleId))
                {
                    rotationRuleIds.Add(rotationRuleId);
                }
                skuRuleIdInfos.Add(skuId, new SkuRuleIdInfo() { ALLOCATE_RULE_ID = allocateRuleId, ROTATION_RULE_ID = rotationRuleId });
            }
            if (allocateRuleIds.Count > 0)
            {
                allocateRules = repo.GetByQuery<allocate_rule_detail>(n => allocateRuleIds.Contains(n.ALLOCATE_RULE_ID));
            }
            if (rotationRuleIds.Count > 0)
            {
                rotationRules = repo.GetByQuery<rotation_rule_detail>(n => rotationRuleIds.Contains(n.ROTATION_RULE_ID));
            }
            // On the filter path, each filter field must hold at most one distinct value across
            // the SKU's lines; otherwise a business error names the field and the values.
            if (service.StockupRuleHasInvFilter)
            {
                var filterColumns = service.StockupRuleInvFilters;
                var vinvFilterColumnNames = service.StockupRuleInvFilters.Select(n => n.FIELD_ID).ToList();
                skuInvs = new Dictionary<string, List<vinventory>>();
                var builder = new DefaultLambdaExpression<vinventory>();
                foreach (var skuId in allSkuIds)
                {
                    var skuOrderDetail = skuOrderDetails[skuId];
                    IQueryable<vinventory> query = null;
                    allocate_rule_detail allcoateRule = null;
                    List<rotation_rule_detail> rotationRule = null;
                    List<vinventory> invs = null;
                    var skuRuleInfo = skuRuleIdInfos[skuId];
                    if (allocateRules != null && !string.IsNullOrEmpty(skuRuleInfo.ALLOCATE_RULE_ID))
                    {
                        allcoateRule = allocateRules.FirstOrDefault(n => n.ALLOCATE_RULE_ID == skuRuleInfo.ALLOCATE_RULE_ID);
                    }
                    if (rotationRules != null && !string.IsNullOrEmpty(skuRuleInfo.ROTATION_RULE_ID))
                    {
                        rotationRule = rotationRules.Where(n => n.ROTATION_RULE_ID == skuRuleInfo.ROTATION_RULE_ID).ToList();
                    }
                    // With a rule, the filter becomes raw SQL for the stored query, and results
                    // follow the rule order. Without one, the value is set on a blank inventory
                    // object that the lambda builder turns into an expression.
                    if (allcoateRule != null || (rotationRule != null && rotationRule.Count > 0))
                    {
                        var invWhere = new StringBuilder();
                        var strategyFirst = (allcoateRule != null ? allcoateRule.IS_ALLOCATE_STRATEGY_FIRST : "N");
                        foreach (var filterColumn in filterColumns)
                        {
                            // The field must exist on the order line view; on the rule-free path
                            // it must also exist on the inventory view.
                            var prop = ReflectionTool.GetPropertyInfoFromCache(orderDetailType, filterColumn.FIELD_ID);
                            if (prop == null)
                            {
                                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000003"), filterColumn.FIELD_ID));
                            }
                            var orderFilterVals = skuOrderDetail.Select(n => prop.GetValue(n)).ToArray();
                            if (IsValidFilterValue(orderFilterVals))
                            {
                                // All-null values pass validation with null in first place, and
                                // RenInventoryWhere returns an empty string for null, so that
                                // field adds no condition.
                                invWhere.Append(RenInventoryWhere(filterColumn.FIELD_ID, orderFilterVals.First()));
                            }
                            else
                            {
                                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000004"), filterColumn.FIELD_ID, string.Join(",", orderFilterVals.Distinct())));
                            }
                        }
                        invs = GetVinventory(skuId, strategyFirst, rotationRule, invWhere.ToString());
                    }
                    else
                    {
                        #region 构建查询
                        query = GetInvSearch(new List<string>() { skuId });
                        vinventory vinv = new vinventory();
                        var isAny = false;
                        foreach (var filterColumn in filterColumns)
                        {
                            var prop = ReflectionTool.GetPropertyInfoFromCache(orderDetailType, filterColumn.FIELD_ID);
                            if (prop == null)
                            {
                                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000003"), filterColumn.FIELD_ID));
                            }
                            var orderFilterVals = skuOrderDetail.Select(n => prop.GetValue(n)).ToArray();
                            if (IsValidFilterValue(orderFilterVals))
                            {
                                var invProp = ReflectionTool.GetPropertyInfoFromCache(vinvType, filterColumn.FIELD_ID);
                                if (invProp == null)
                                {
                                    throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000005"), filterColumn.FIELD_ID));
                                }
                                invProp.SetValue(vinv, orderFilterVals.First());
                                isAny = true;
                            }
                            else
                            {
                                //比如PO日期，当所有明细的PO日期都为空的情况下，则条件忽略
                                //当存在一个PO日期时，则库存也需要按PO日期过滤
                                //当存在多个PO日期时，则为异常情况，抛出异常
                                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000004"), filterColumn.FIELD_ID, string.Join(",", orderFilterVals.Distinct())));
                            }
                        }
                        if (isAny)
                        {
                            builder.Build(vinv);
                            query = query.Where(builder.GetExpression());
                        }
                        invs = query.ToList();
                        #endregion
                    }
                    skuInvs.Add(skuId, invs);
                }
                skuInvSummarys = skuInvs.ToDictionary(n => n.Key, n => new SkuInv() { SKU_ID = n.Key, AVAILABLE_QTY = n.Value.Sum(m => m.AVAILABLE_QTY).GetValueOrDefault() });
            }
            else if ((allocateRules != null && allocateRules.Count > 0) || (rotationRules != null && rotationRules.Count > 0))
            {
                //根据skuid,allocateRule，rotationRule分组
                var skuRuleInfos = new Dictionary<string, SkuRuleIdDetailInfo>();
                // Groups SKUs by rule combination so that one inventory query serves many SKUs.
                // Examples: an allocate rule with IS_ALLOCATE_STRATEGY_FIRST "Y" plus rotation
                // rule R1 gives "|True|R1|"; no allocate rule found gives "||R1|"; neither gives
                // the empty key.
                foreach (var skuRuleIdInfo in skuRuleIdInfos)
                {
                    bool? isAllocateStrategyFirst = null;
                    List<rotation_rule_detail> rotationRuleDetails = null;
                    var skuRuleInfo = skuRuleIdInfo.Value;
                    string invKey = null;
                    if (allocateRules != null && !string.IsNullOrEmpty(skuRuleInfo.ALLOCATE_RULE_ID))
                    {
                        var allocateRule = allocateRules.FirstOrDefault(n => n.ALLOCATE_RULE_ID == skuRuleInfo.ALLOCATE_RULE_ID);
                        if (allocateRule != null)
                        {
                            isAllocateStrategyFirst = ("Y".Equals(allocateRule.IS_ALLOCATE_STRATEGY_FIRST));
                        }
                    }
                    if (rotationRules != null && !string.IsNullOrEmpty(skuRuleInfo.ROTATION_RULE_ID))
                    {
                        //周转规则没有是否优先的标记字段
                        rotationRuleDetails = rotationRules.Where(n => n.ROTATION_RULE_ID == skuRuleInfo.ROTATION_RULE_ID).ToList();
                    }
                    if (isAllocateStrategyFirst != null || (rotationRuleDetails != null && rotationRuleDetails.Count > 0))
                    {
                        invKey = GenerateInvKey(isAllocateStrategyFirst, skuRuleInfo.ROTATION_RULE_ID);
                    }
                    else
                    {
                        invKey = string.Empty;
                    }
                    if (!skuRuleInfos.ContainsKey(invKey))
                    {
                        skuRuleInfos.Add(invKey, new SkuRuleIdDetailInfo()
                        {
                            IS_Allocate_Strategy_First = isAllocateStrategyFirst,
                            SKU_ID_LIST = new List<string>(),
                            ROTATION_RULE_DETAIL_LIST = rotationRuleDetails
                        });
                    }
                    skuRuleInfos[invKey].SKU_ID_LIST.Add(skuRuleIdInfo.Key);
                }
                skuInvs = new Dictionary<string, List<vinventory>>();
                foreach (var group in skuRuleInfos)
                {
                    if (string.IsNullOrEmpty(group.Key))
                    {
                        IQueryable<vinventory> invQuery = null;
                        var skuInvData = GetInvs(group.Value.SKU_ID_LIST, ref invQuery);
                        // When every SKU falls in the rule-free group, its result replaces skuInvs
                        // and the loop ends.
                        if (skuRuleInfos.Count == 1)
                        {
                            skuInvs = skuInvData;
                            break;
                        }
                        else
                        {
                            foreach (var skuInvItem in skuInvData)
                            {
                                skuInvs.Add(skuInvItem.Key, skuInvItem.Value);
                            }
                        }
                    }
                    else
                    {
                        string strategyFirst = "N";
                        if (group.Value.IS_Allocate_Strategy_First != null && group.Value.IS_Allocate_Strategy_First == true)
                        {
                            strategyFirst = "Y";
                        }
                        // A single SKU uses the single-SKU stored query. Several SKUs use the list
                        // query, and rows are split by SKU_ID, so SKUs without rows get no entry.
                        if (group.Value.SKU_ID_LIST.Count == 1)
                        {
                            var invs = GetVinventory(group.Value.SKU_ID_LIST[0], strategyFirst, group.Value.ROTATION_RULE_DETAIL_LIST);
                            skuInvs.Add(group.Value.SKU_ID_LIST[0], invs);
                        }
                        else
                        {
                            var invs = GetVinventory(group.Value.SKU_ID_LIST, strategyFirst, group.Value.ROTATION_RULE_DETAIL_LIST);
                            foreach (var itemSkuv in invs.GroupBy(n => n.SKU_ID))
                            {
                                skuInvs.Add(itemSkuv.Key, itemSkuv.ToList());
                            }
                        }
                    }

                }
                skuInvSummarys = skuInvs.ToDictionary(n => n.Key, n => new SkuInv() { SKU_ID = n.Key, AVAILABLE_QTY = n.Value.Sum(m => m.AVAILABLE_QTY).GetValueOrDefault() });
            }
            else
            {
                IQueryable<vinventory> invQuery = null;
                skuInvs = GetInvs(skuIds, ref invQuery);
                if (skuInvs.Count > 0)
                {
                    // The inventory query runs a second time to sum available quantity per SKU.
                    skuInvSummarys = invQuery.ToList().GroupBy(n => n.SKU_ID).Select(n => new SkuInv() { SKU_ID = n.Key, AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY) }).ToDictionary(n => n.SKU_ID, n => n);
                }
                else
                {
                    skuInvSummarys = new Dictionary<string, SkuInv>();
                }
            }
            return skuInvSummarys.Select(n => n.Value).ToList();

        }

        /// <summary>
        /// Runs the inventory query and groups the rows by SKU; the built query is handed back
        /// through search so the caller can reuse it.
        /// </summary>
        public Dictionary<string, List<vinventory>> GetInvs(List<string> skuIds, ref IQueryable<vinventory> search)
        {
            search = GetInvSearch(skuIds);
            return search.ToList().GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
        }



        /// <summary>
        /// Turns the template's location filter rows into a rule set and builds a SQL where string
        /// from it. That string is applied as a dynamic LINQ predicate to the locations table.
        /// Returns the matching location codes, or null when the template has no filter rows.
        /// </summary>
        private List<string> GenerateLocFilters()
        {
            var filters = repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == Template.WAVE_TEMPLATE_ID);
            if (filters.Count > 0)
            {
                var sqlString = QtRuleSet.BuildSqlWhereByRule(filters.Select(s => new RuleSetValue
                {
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.WAVE_FILTER_FIELD,
                    Group = s.WAVE_GROUP,
                    Logic = s.WAVE_LOGIC,
                    Op = s.OPERATOR,
                    Val = s.WAVE_FILTER_VALUE
                }).ToList(), null, null).ToString();
                return unitofWork.DataContext.locations.Where(sqlString).Select(n => n.LOC).ToList();
            }
            return null;
        }

        /// <summary>
        /// Four overloads apply the same location filter. Queryables stay deferred and lists come
        /// back as a new list; without a filter, the input is returned as it is.
        /// </summary>
        public IQueryable<vinventory> Filters(IQueryable<vinventory> search)
        {
            if (IsFilterLoc)
            {
                return search.Where(n => FilterLocIds.Contains(n.LOC));
            }
            else
            {
                return search;
            }
        }

        public List<vinventory> Filters(List<vinventory> search)
        {
            if (IsFilterLoc)
            {
                return search.Where(n => FilterLocIds.Contains(n.LOC)).ToList();
            }
            else
            {
                return search;
            }
        }

        public IQueryable<shipping_stockup_detail> Filters(IQueryable<shipping_stockup_detail> search)
        {
            if (IsFilterLoc)
            {
                return search.Where(n => FilterLocIds.Contains(n.LOC));
            }
            else
            {
                return search;
            }
        }

        public List<shipping_stockup_detail> Filters(List<shipping_stockup_detail> search)
        {
            if (IsFilterLoc)
            {
                return search.Where(n => FilterLocIds.Contains(n.LOC)).ToList();
            }
            else
            {
                return search;
            }
        }

        /// <summary>
        /// Example: (true, "R1") gives "|True|R1|", and (null, "R1") gives "||R1|".
        /// </summary>
        private static string GenerateInvKey(bool? isAllocateStrategyFirst, string rotationRuleId)
        {
            return string.Format("|{0}|{1}|", isAllocateStrategyFirst, rotationRuleId);
        }

        /// <summary>
        /// Checks that a field's values across order lines agree and moves the single agreed value
        /// to index 0, where callers read it with First(). Empty input is invalid and all nulls are
        /// valid. Strings ignore null and empty values; nullable decimals and dates ignore nulls.
        /// Example: null, "A", "", "A" gives true with "A" first, while "A", "B" gives false.
        /// </summary>
        private bool IsValidFilterValue(object[] filterValues)
        {
            if (filterValues == null || filterValues.Length == 0)
            {
                return false;
            }
            var filterValue = filterValues.FirstOrDefault(n => n != null);
            if (filterValue == null)
            {
                return true;
            }
            if (filterValue is string)
            {
                // Strings that are all empty, such as "" and null, leave no value, so the result
                // is false and the caller throws.
                var filterValueStrings = filterValues.Select(n => Convert.ToString(n)).Where(n => !string.IsNullOrEmpty(n)).Distinct();
                if (filterValueStrings.Count() > 0)
                {
                    filterValues[0] = filterValueStrings.First();
                }
                return filterValueStrings.Count() == 1;
            }
            else if (filterValue is decimal?)
            {
                var filterValueStrings = filterValues.Select(n => n as decimal?).Where(n => n.HasValue).Distinct();
                if (filterValueStrings.Count() > 0)
                {
                    filterValues[0] = filterValueStrings.First();
                }
                return filterValueStrings.Count() == 1;
            }
            else if (filterValue is decimal)
            {
                var filterValueStrings = filterValues.Select(n => Convert.ToDecimal(n)).Distinct();
                if (filterValueStrings.Count() > 0)
                {
                    filterValues[0] = filterValueStrings.First();
                }
                return filterValueStrings.Count() == 1;
            }
            else if (filterValue is DateTime?)
            {
                var filterValueStrings = filterValues.Select(n => n as DateTime?).Where(n => n.HasValue).Distinct();
                if (filterValueStrings.Count() > 0)
                {
                    filterValues[0] = filterValueStrings.First();
                }
                return filterValueStrings.Count() == 1;
            }
            else if (filterValue is DateTime)
            {
                var filterValueStrings = filterValues.Select(n => Convert.ToDateTime(n)).Distinct();
                if (filterValueStrings.Count() > 0)
                {
                    filterValues[0] = filterValueStrings.First();
                }
                return filterValueStrings.Count() == 1;
            }
            // Other types pass without a uniqueness check, and index 0 keeps its original value.
            return true;
        }

        private string GetDistributeRuleId(owner owner)
        {
            if (string.IsNullOrEmpty(service.Template.DISTRIBUTE_RULE_ID))
            {
                return owner.DISTRIBUTE_RULE_ID;
            }
            return service.Template.DISTRIBUTE_RULE_ID;
        }

        private void CheckDistributeRule(string distriRuleId)
        {
            if (string.IsNullOrEmpty(distriRuleId))
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000006"));
            }
        }

        /// <summary>
        /// Every wave line needs a customer id, and every id must exist in the customer table; the
        /// error lists the missing ones.
        /// </summary>
        private void CheckCustomers()
        {
            if (customerIds.Any(n => string.IsNullOrEmpty(n)))
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000007"));
            }
            if (customerIds.Count != Customers.Count)
            {
                var notContainsCustomerIds = customerIds.Except(Customers.Select(n => n.CUSTOMER_ID));
                throw new BusinessException(string.Format(C.R("ShippingWaveStockupModeStrategy_000008"), string.Join(",", notContainsCustomerIds)));
            }
        }

        /// <summary>
        /// Renders one filter value as SQL for the inventory and lot attribute tables. Dates use
        /// "yyyy/MM/dd HH:mm:ss"; other values use their ToString.
        /// </summary>
        private string RenInventoryWhere(string field, object val)
        {
            if (val == null)
                return string.Empty;
            string inventory_val = null;
            if (val is DateTime || val is DateTime?)
            {
                inventory_val = Convert.ToDateTime(val).ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                inventory_val = val.ToString();
            }
            // The first fragment is passed to the second call, and the two are concatenated.
            var where = RenRepSearchWhere<inv_lot_loc_lpn_case>(field, inventory_val.ToString(), "");
            where += RenRepSearchWhere<lot_attribute>(field, inventory_val, where);
            return where;
        }

        /// <summary>
        /// Reads one SKU's inventory through the stored "GETMANUALALLOCATE" statement with extra
        /// SQL: template location usages, SKU_PROPERTY 'OK', the caller's fragment, then the order.
        /// With a rotation rule, strategyFirst "Y" puts the built-in order first (least free
        /// quantity, then distance, then logical location) and the rotation order second; any other
        /// value reverses them. Without rotation, only the built-in order is used.
        /// </summary>
        public List<vinventory> GetVinventory(string skuId, string strategyFirst, List<rotation_rule_detail> rotationRuleList, string invWhere = "")
        {
            var where = string.Empty;
            var order = string.Empty;
            if (LocUsages.Count > 0)
            {
                var locUsages = LocUsages;
                var locUsageStr = string.Empty;

                for (int i = 0; i < locUsages.Count; i++)
                {
                    // Single quotes are doubled. Example: usages A and O'K give 'A','O''K'.
                    locUsageStr += "'" + locUsages[i].Replace("'", "''") + "',";
                }

                if (!string.IsNullOrEmpty(locUsageStr))
                {
                    where += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", locUsageStr.TrimEnd(','));
                }
            }
            where += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            where += invWhere;
            if (rotationRuleList != null && rotationRuleList.Count > 0)
            {
                order = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }
            var autoRefOrder = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(order))
            {
                if (strategyFirst == "Y")
                {
                    order = string.Format(" ORDER BY {0},{1}", autoRefOrder, order);
                }
                else
                {
                    order = string.Format(" ORDER BY {0},{1}", order, autoRefOrder);
                }
            }
            else
            {
                order = string.Format(" ORDER BY {0} ", autoRefOrder);
            }
            string sql = DBSql.GetOutBoundSql("GETMANUALALLOCATE", unitofWork.DataContext.Database, new string[] { Owner.OWNER_ID, skuId, where + order });
            var invs = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sql);
            return Filters(invs);
        }

        /// <summary>
        /// Works like the single-SKU overload, but the SQL comes from DBSql.GetManualAllocate with
        /// the SKU list, and rows for all SKUs come back together.
        /// </summary>
        public List<vinventory> GetVinventory(List<string> skuIds, string strategyFirst, List<rotation_rule_detail> rotationRuleList, string invWhere = "")
        {
            var where = string.Empty;
            var order = string.Empty;
            if (LocUsages.Count > 0)
            {
                var locUsages = LocUsages;
                var locUsageStr = string.Empty;

                for (int i = 0; i < locUsages.Count; i++)
                {
                    locUsageStr += "'" + locUsages[i].Replace("'", "''") + "',";
                }

                if (!string.IsNullOrEmpty(locUsageStr))
                {
                    where += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", locUsageStr.TrimEnd(','));
                }
            }
            where += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            where += invWhere;
            if (rotationRuleList != null && rotationRuleList.Count > 0)
            {
                order = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }
            var autoRefOrder = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ";
            if (!string.IsNullOrEmpty(order))
            {
                if (strategyFirst == "Y")
                {
                    order = string.Format(" ORDER BY {0},{1}", autoRefOrder, order);
                }
                else
                {
                    order = string.Format(" ORDER BY {0},{1}", order, autoRefOrder);
                }
            }
            else
            {
                order = string.Format(" ORDER BY {0} ", autoRefOrder);
            }
            string sql = DBSql.GetManualAllocate(Owner.OWNER_ID, skuIds, where + order);
            var invs = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, sql);
            return Filters(invs);
        }



        /// <summary>
        /// The summed available quantity for one SKU.
        /// </summary>
        public class SkuInv
        {
            public string SKU_ID { get; set; }
            public decimal? AVAILABLE_QTY { get; set; }
        }

        /// <summary>
        /// Quantities per SKU for order-pool lines and other stock-ups.
        /// </summary>
        public class SkuUsed
        {
            public string SKU_ID { get; set; }
            public decimal? ORIGINAL_QTY { get; set; }
            public decimal? STOCKUP_QTY { get; set; }
            public decimal? DISTRIBUTED_QTY { get; set; }
        }

        public class SkuStockupInfos
        {
            public string SkuId { get; set; }
            public List<WaveOrderStockupDetail> CusotmerDetails { get; set; }
            public List<v_shipping_detail_list> ShippingDetails { get; set; }
            public List<vinventory> Invs { get; set; }
        }

        /// <summary>
        /// The resolved rule ids for one SKU; either may be null.
        /// </summary>
        public class SkuRuleIdInfo
        {
            public string ALLOCATE_RULE_ID { get; set; }
            public string ROTATION_RULE_ID { get; set; }
        }

        /// <summary>
        /// SKUs that share one rule combination; IS_Allocate_Strategy_First is null when no
        /// allocate rule was found.
        /// </summary>
        public class SkuRuleIdDetailInfo
        {
            public List<string> SKU_ID_LIST { get; set; }
            public bool? IS_Allocate_Strategy_First { get; set; }

            public List<rotation_rule_detail> ROTATION_RULE_DETAIL_LIST { get; set; }
        }

        /// <summary>
        /// Builds a deferred query for this owner's pending records (status 10 or 20, positive
        /// quantity) on the given SKUs; no rows are read here.
        /// </summary>
        public IQueryable<shipping_stockup_detail> GetOtherStockupDetail(List<string> skuIds, List<v_shipping_detail_list> shipping_detail_list = null, List<string> stockupLotAttr = null)
        {
            IQueryable<shipping_stockup_detail> osd = null;
            // Lot attributes narrow the query only when the list has entries; null or empty
            // matches all records for the SKUs.
            if (stockupLotAttr != null && stockupLotAttr.Count > 0)
            {
                // The base condition covers owner, SKUs, status 10 or 20 and positive quantity;
                // SetLambdaQuery then adds the lot attribute conditions.
                var query = new DefaultLambdaExpression<shipping_stockup_detail>(q =>
                    //需求单货主
                    (q.OWNER_ID == Owner.OWNER_ID)
                    //出库单SKU
                    && skuIds.Contains(q.SKU_ID) && (new[] { 10, 20 }).Contains(q.STOCKUP_STATUS_SC)
                    && q.STOCKUP_QTY > (decimal?)0);
                SetLambdaQuery(shipping_detail_list, stockupLotAttr, query);
                osd = repo.GetQueryableByQuery<shipping_stockup_detail>(query.GetExpression(), false);
            }
            else
            {
                osd = repo.GetQueryableByQuery<shipping_stockup_detail>(n =>
                    //需求单货主
                    (n.OWNER_ID == Owner.OWNER_ID)
                    //出库单SKU
                    && skuIds.Contains(n.SKU_ID) && (new[] { 10, 20 }).Contains(n.STOCKUP_STATUS_SC)
                    && n.STOCKUP_QTY > (decimal?)0, false);
            }


            return osd;
        }

        /// <summary>
        /// 获取货主下指定商品的可用库存
        /// </summary>
        /// <param name="skuIds"></param>
        /// <returns></returns>
        public IQueryable<vinventory> GetInvSearch(List<string> skuIds)
        {
            IQueryable<vinventory> re = null;
            // With location usages, only inventory in locations whose usage is listed qualifies.
            // Both forms require positive available quantity and SKU_PROPERTY "OK", are not
            // tracked, and pass through the location filter.
            if (LocUsages != null && LocUsages.Count > 0)
            {
                re = unitofWork.DataContext.vinventory.AsNoTracking()
                              .Where(s => s.OWNER_ID == Owner.OWNER_ID && skuIds.Contains(s.SKU_ID) && unitofWork.DataContext.location.Any(l => l.LOC == s.LOC && LocUsages.Contains(l.LOC_USAGE_SC)) && s.AVAILABLE_QTY > 0 && s.SKU_PROPERTY == "OK");
            }
            else
            {
                re = unitofWork.DataContext.vinventory.AsNoTracking()
                              .Where(s => s.OWNER_ID == Owner.OWNER_ID && skuIds.Contains(s.SKU_ID) && s.AVAILABLE_QTY > 0 && s.SKU_PROPERTY == "OK");
            }
            return Filters(re);
        }

        /// <summary>
        /// 按客户聚合的分摊数据明细
        /// </summary>
        /// <param name="waveId"></param>
        /// <returns></returns>
        private List<WaveOrderStockupDetail> GetSummaryDetailGroupCustomer(string waveId)
        {
            var repo = this.repo;
            // Selects wave lines that are not deleted or stopped, not manual stock-up and not
            // fully stocked up, grouped by SKU.
            skuOrderDetails = repo.GetByQuery<v_shipping_detail_list>(n => n.WAVE_ID == waveId && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.IS_MANUAL_STOCKUP == "N" && n.ORIGINAL_QTY > n.STOCKUP_QTY, true, true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            // 分摊汇总数据产生
            customerIds = new List<string>();
            var retList = new List<WaveOrderStockupDetail>();
            skuCustomerOrderDetails = new Dictionary<string, Dictionary<string, List<v_shipping_detail_list>>>();
            customerOrderDetailMap = new Dictionary<string, List<v_shipping_detail_list>>();
            foreach (var skuOrderDetail in skuOrderDetails)
            {
                var dic = new Dictionary<string, List<v_shipping_detail_list>>();
                foreach (var item in skuOrderDetail.Value.GroupBy(n => n.CUSTOMER_ID))
                {
                    // Builds one row per SKU and customer. Example: lines with original 4 and 6,
                    // stocked up 1 and 0, allocated 2 and 0, and nothing picked or shipped give
                    // 10, 1 and 2. A line whose allocated, picked or shipped quantity is null
                    // drops out of the distributed sum. ORDER_DATE2 is the earliest order date.
                    retList.Add(new WaveOrderStockupDetail
                    {
                        CUSTOMER_ID = item.Key,
                        SKU_ID = skuOrderDetail.Key,
                        ORIGINAL_QTY = item.Sum(m => m.ORIGINAL_QTY),
                        STOCKUP_QTY = item.Sum(m => m.STOCKUP_QTY),
                        DISTRIBUTED_QTY = item.Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY),
                        ORDER_DATE2 = item.Min(m => m.ORDER_DATE)
                    });
                    var list = item.ToList();
                    dic.Add(item.Key, list);
                    // Accumulates the customer's lines across all SKUs.
                    if (!customerOrderDetailMap.ContainsKey(item.Key))
                    {
                        customerOrderDetailMap.Add(item.Key, new List<v_shipping_detail_list>());
                    }
                    customerOrderDetailMap[item.Key].AddRange(list);
                    // customerIds keeps first-seen order without duplicates.
                    if (!customerIds.Contains(item.Key))
                    {
                        customerIds.Add(item.Key);
                    }
                }
                skuCustomerOrderDetails.Add(skuOrderDetail.Key, dic);
            }
            return retList;
        }
    }
}
