/*
 * Runs stock-up for one wave, lot group by lot group. Stockup reads the wave's open order lines,
 * groups them into lots, caches SKU, pack and customer data, then distributes each lot by customer
 * and turns any results into shipping_stockup_detail rows. The rows are inserted on a
 * UnitOfWorkWrap with commits held back. A ReadCommitted transaction then covers replenishment
 * planning for lots that produced stock-ups, the commit of the rows, the order status update and
 * the wave status update. Lazy caches (customers, location usages, location filter, location
 * groups) and per-run maps of uncompleted replenishments and stock-ups are fields shared by these
 * steps.
 */
using Quantum;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.WebWork;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Extentions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.OrderInterception;
using SCM.WMS7.Service.Common.OrderInterception.Provide;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Inventory;
using System.Collections.Concurrent;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        #region  私有字段
        /// <summary>
        /// Service locator: the constructor resolves every other dependency from it, and Stockup
        /// uses it again for the replenishment task service.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Filled by an `as` cast, so it is null if the registered IShippingWaveService is another
        /// type; WaveId, Template and Owner all read through it.
        /// </summary>
        private ShippingWaveService service;
        private WaveStockupService stockupService;
        private CacheOwnerInfo ownerInfo;
        private ISkuPackService skuPackService = null;
        private CrudRepositoryBase repo = null;
        private DistributeRuleService ruleService;
        private StockupProcessor process;
        private ShippingOrderRelatedData relatedData;
        /// <summary>
        /// unitofWork owns the DbContext whose transaction frames the commits, while the wrap
        /// receives the inserted stock-up rows and has its commits held back until ResetCommit.
        /// </summary>
        private UnitOfWork<scmwmsContext> unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        //缓存出库的重复查询
        private List<string> customerIds;
        private List<customer> customers;
        private List<customer_container> customerContainers;
        private List<constraints_detail> constrainDetails;
        private List<string> locUsages;

        //数据表
        private readonly Type orderDetailType;
        private readonly Type vinvType;

        //非法的状态
        private readonly List<int> invalidStatus;
        #endregion

        #region  属性

        //局部属性

        //备货明细
        private List<shipping_stockup_detail> stockupDetails;
        //是否已经查询了过滤库位的条件
        private bool isGenerateLocFilter = false;
        //过滤库位的条件
        private List<string> filterLocIds;

        //sku-> order_lineId
        private Dictionary<string, decimal> lineIdMap;
        //sku->list<replenishment>  , map(sku, skuReplenishments)  补货使用 
        private Dictionary<string, List<replenishment>> unCompletedSkuReplenishments;

        //map(skuid, Map(batch,List<replenishment>))   stockup预览使用
        private Dictionary<string, Dictionary<string, replenishment[]>> skuUncompletedSkuReplenishments;

        //未完成的补货库存 ，已经用于分配库存的数据
        private List<vinventory> uncompletedRepenishmentInvs;

        //map(sku, List<shipping_stockup_detail>)
        private Dictionary<string, List<shipping_stockup_detail>> otherUnCompletedStockups;

        //Map(skuid, Map(batch,stockups[]))
        private Dictionary<string, Dictionary<string, shipping_stockup_detail[]>> otherSkuUnCompletedStockups;
        //库位组
        private List<string> locGroups;

        //订单的唯一查询key
        private string[] uniqueKeys;
        //来源的库位的订单的唯一查询key
        private string[] fromLocUniqueKeys;
        //目标库位的订单的唯一查询key
        private string[] toLocUniqueKeys;

        //过滤库存的条件
        private bool IsFilterLoc { get => FilterLocIds != null; }
        /// <summary>
        /// This strategy reports no failure list; the property always returns null.
        /// </summary>
        public List<SyncResult> FailResults { get => null; }
        /// <summary>
        /// GenerateLocFilters runs at most once per instance. A flag, not a null check, marks it
        /// done, so a null result is also kept and makes IsFilterLoc false. Reset does not clear
        /// the flag.
        /// </summary>
        public List<string> FilterLocIds
        {
            get
            {
                if (!isGenerateLocFilter)
                {
                    // The flag is set before the call, so if GenerateLocFilters throws, later
                    // reads return the previous filterLocIds (null at first) without retrying.
                    isGenerateLocFilter = true;
                    filterLocIds = GenerateLocFilters();
                }
                return filterLocIds;
            }
        }

        private string WaveId => service.Order.WAVE_ID;

        private wave_template Template => service.Template;
        /// <summary>
        /// Looked up through ownerInfo on every access, using the wave order's OWNER_ID.
        /// </summary>
        private owner Owner => ownerInfo.GetOwner(service.Order.OWNER_ID, false);

        /// <summary>
        /// Uses SKU_OWNER_ID when set, otherwise the owner itself. For example, an owner "A" with
        /// no SKU_OWNER_ID yields "A", and one with SKU_OWNER_ID "B" yields "B".
        /// </summary>
        private string SkuOwnerId
        {
            get
            {
                var own = Owner;
                return string.IsNullOrEmpty(own.SKU_OWNER_ID) ? own.OWNER_ID : own.SKU_OWNER_ID;
            }
        }

        /// <summary>
        /// Loads customers once, and only after Stockup has set customerIds. Before that it returns
        /// null. Reset clears both fields, so the next read after new ids reloads them.
        /// </summary>
        public List<customer> Customers
        {
            get
            {
                if (customers == null && customerIds != null)
                {
                    customers = repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID), true, false);
                }
                return customers;
            }
        }
        /// <summary>
        /// Splits the template's comma-separated WAVE_STOCKUP_SCOPE, so "A,B" becomes ["A","B"]. An
        /// empty scope gives an empty list. With no template the field stays null and the next read
        /// tries again.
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
        /// Created empty on first read, so callers get a list rather than null.
        /// </summary>
        private List<string> LocGroups
        {
            get
            {
                if (locGroups == null)
                {
                    locGroups = new List<string>();
                }
                return locGroups;
            }
        }

        /// <summary>
        /// Keyed by lot group. Each lot that produced distribution results gets an entry, even if
        /// CreateStockupDetails adds no replenishment requests to it. A non-empty map later
        /// triggers the replenishment step.
        /// </summary>
        private Dictionary<ShippingWaveStoreMulitLotStockupStrategy.LotGroupInfo, List<ReplenishmentPreViewRequestDTO>> ExceedStockupDetails { get; set; }
        private bool IsDistributeByPickUnit { get { return !string.IsNullOrEmpty(Template.PICK_UNIT); } }
        #endregion

        /// <summary>
        /// The base class gets the interception manager and outbound data provider. All other
        /// services are resolved here once for the instance's lifetime.
        /// </summary>
        public ShippingWaveStoreMulitLotStockupStrategy(IWmsWorkContext unity) : base(unity.Resolve<IOrderInterceptionManager>(), unity.Resolve<IOutboundProcessDataProvide>())
        {
            this.unity = unity;
            service = unity.Resolve<IShippingWaveService>() as ShippingWaveService;
            stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            skuPackService = unity.Resolve<ISkuPackService>();
            repo = unity.Resolve<CrudRepositoryBase>();
            ruleService = unity.Resolve<DistributeRuleService>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            process = unity.Resolve<StockupProcessor>();
            relatedData = unity.Resolve<ShippingOrderRelatedData>();
            orderDetailType = typeof(v_shipping_detail_list);
            vinvType = typeof(vinventory);
            this.invalidStatus = new List<int>() { CommonStatus.Cancelled, CommonStatus.Closed, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped };
            Reset();
        }
        /// <summary>
        /// Clears the customer, location-usage and unique-key caches. It does not touch the
        /// location filter flag or the per-run maps, which Stockup rebuilds itself.
        /// </summary>
        private void Reset()
        {
            customerIds = null;
            customers = null;
            locUsages = null;
            uniqueKeys = null;
            fromLocUniqueKeys = null;
            toLocUniqueKeys = null;
        }

        /// <summary>
        /// The wave's order lines still to stock up: order not cancelled, closed, allocated, picked
        /// or shipped, not manual stock-up, ordered more than stocked up.
        /// </summary>
        private List<v_shipping_detail_list> GetOrderDetails(string waveId)
        {
            return repo.GetByQuery<v_shipping_detail_list>(n => n.WAVE_ID == waveId && !invalidStatus.Contains(n.ORDER_STATUS_SC) && n.IS_MANUAL_STOCKUP == "N" && n.ORIGINAL_QTY > n.STOCKUP_QTY, true, true);
        }

        /// <summary>
        /// The owner's stock-ups of the SKUs not yet completed (status 10/20 with quantity still to
        /// pick), as the SKU strategy reads them.
        /// </summary>
        private List<shipping_stockup_detail> GetUnCompletedStockups(List<string> skuIds)
        {
            // The owner id is copied to a local so the query expression captures a plain string
            // instead of the Owner property lookup.
            var ownerId = Owner.OWNER_ID;
            return repo.GetByQuery<shipping_stockup_detail>(q => q.OWNER_ID == ownerId && skuIds.Contains(q.SKU_ID) && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC) && (q.STOCKUP_QTY - q.PICKED_QTY) > 0);
        }

        /// <summary>
        /// Needs service.Order and service.Template to be set before the call, because WaveId,
        /// Owner and Template read them. Any exception inside the transaction rolls back all
        /// commits made there and is rethrown.
        /// </summary>
        public void Stockup()
        {
            var owner = Owner;
            #region 计算订单明细
            var distinctOrderDetails = GetOrderDetails(WaveId);
            // Order lines are checked before grouping, so no lots are built from lines that fail
            // the check.
            CheckOrderDetail(distinctOrderDetails);
            #endregion

            #region 批次分组
            var lots = LotGroupOrderDetails(distinctOrderDetails);
            #endregion

            #region 缓存SkuInfo
            // SKUs are taken from the lot groups' SkuOrderDetails keys, deduplicated, so each SKU
            // is cached once even if it appears in several lots.
            var skus = lots.SelectMany(n => n.SkuOrderDetails.Keys).Distinct().ToList();
            CacheSkuInfo(skus);
            var packCodes = distinctOrderDetails.Select(n => n.PACK_ID).Distinct().ToList();
            CachePackInfo(packCodes);
            #endregion

            #region 订单拦截
            InterceptOrder(distinctOrderDetails);
            #endregion

            #region 生成待备货数据

            var waveStockupDetails = new List<WaveOrderStockupDetail>();

            var orderIds = service.AllOrderIds;
            //订单号+订单行号+序列号 已备数量（通常是总数量为1的在订单明细）
            lineIdMap = repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }).
                Select(n => new { n.Key.SHIPPING_ORDER_ID, n.Key.ORDER_LINE_ID, LINE_ID = n.Max(m => m.LINE_ID) }).ToList().ToDictionary(n => string.Format("|{0}|{1}|", n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID), n => Math.Floor(n.LINE_ID));

            // Set before CheckCustomers so the lazy Customers property has ids to load from.
            // customerContainers is queried with the same ids.
            customerIds = distinctOrderDetails.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            CheckCustomers();
            customerContainers = repo.GetByQuery<customer_container>(n => customerIds.Contains(n.CUSTOMER_ID));

            // A new map for each run, so lots from an earlier call do not reach the replenishment
            // step.
            ExceedStockupDetails = new Dictionary<LotGroupInfo, List<ReplenishmentPreViewRequestDTO>>();

            #region 1.0 计算未完成补货和备货 并落地备货明细
            // When LPNs are not tracked but inventory is merged with LPN, "LOC" is dropped from
            // the unique keys so later grouping by these keys ignores location. Remove does
            // nothing if "LOC" is absent.
            if (!IsTrackLpn && IsNoTrackLpnMergeInvWithLpn)
            {
                var tempKeys = UniqueKeys.ToList();
                tempKeys.Remove("LOC");
                UniqueKeys = tempKeys.ToArray();
            }

            //未完成补货 key:sku_id
            unCompletedSkuReplenishments = GetUnConfirmReplenishments(skus).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            // Only SKUs with at least one unconfirmed replenishment get a key, which is why later
            // lookups check ContainsKey first.
            FormatUnConfirmReplenishments(unCompletedSkuReplenishments);

            //未完成备货
            var unCompletedStockups = GetUnCompletedStockups(skus);
            skuUncompletedSkuReplenishments = new Dictionary<string, Dictionary<string, replenishment[]>>();
            // The two per-batch maps start empty for this run. otherUnCompletedStockups is built
            // from these order lines and the owner's uncompleted stock-ups.
            otherUnCompletedStockups = CalcStockuped(distinctOrderDetails, unCompletedStockups);
            otherSkuUnCompletedStockups = new Dictionary<string, Dictionary<string, shipping_stockup_detail[]>>();

            var generatedStockups = new List<shipping_stockup_detail>();
            foreach (var lot in lots)
            {
                var result = DistributeByCustomer(lot);
                #region 检查是否超备 是否存在备货不足情况 存在则重新计算备货 

                // Only lots with distribution results get stock-up rows and an
                // ExceedStockupDetails entry. CreateStockupDetails receives the reps list so it
                // can add replenishment requests for that lot.
                if (result.Count > 0)
                {
                    var reps = new List<ReplenishmentPreViewRequestDTO>();
                    ExceedStockupDetails.Add(lot, reps);
                    //由于当前 item lot 已经生成了备货 因此 otherSkuUnCompletedStockups 会取到自身生成的并未落地的备货信息 导致备货重新计算时 库存只会取到并未真正使用的库存 因此该方法会出问题
                    CreateStockupDetails(result, lot, reps);

                    #region 运行前面会进行备货落地 因此统计结果 然后清空
                    // The stockupDetails field hands rows from CreateStockupDetails to this loop.
                    // They are moved into generatedStockups and the field is nulled, so the next
                    // lot starts empty.
                    if (this.stockupDetails != null)
                    {
                        generatedStockups.AddRange(this.stockupDetails);
                        this.stockupDetails = null;
                    }
                    #endregion
                }
                #endregion
                // Results from every lot are gathered, including lots that returned none, for the
                // combined check below.
                waveStockupDetails.AddRange(result);
            }

            //汇总检查是否配额不足 配额不足则抛出异常
            CheckDistributeInv(waveStockupDetails);

            var groupInfoCustomerOrderDetails = MergeGroupInfoCustomerOrderDetails(lots);

            // stockupDetails now holds the final list of rows to insert. Its count later decides
            // whether order statuses are updated.
            stockupDetails = DecoratorStockups(groupInfoCustomerOrderDetails, generatedStockups);

            //1.0 备货落地
            unitofWorkWrap.Insert(stockupDetails);
            // Held back right after the insert, and allowed again by ResetCommit inside the
            // transaction once replenishment planning is done.
            unitofWorkWrap.ProhibitCommit();
            #endregion

            // The transaction is opened on unitofWork's DbContext, so every Commit(true) below
            // stays inside it until transaction.Commit.
            var transaction = unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {


                //2.0 处理由于补货分配库存量大于库存现存量产生的补货及分配问题
                if (ExceedStockupDetails != null && ExceedStockupDetails.Count > 0)
                {
                    var skuRepetitions = new List<replenishment>();
                    var triggerInvs = new List<SkuLocVinventory>();
                    foreach (var item in ExceedStockupDetails)
                    {
                        var skuInvs = item.Key.SkuInvs;

                        // Requests are grouped by their SkuRep, so each SKU and location pair is
                        // handled once per lot.
                        var skuRepGroup = item.Value.GroupBy(n => n.SkuRep).ToArray();

                        //将所有补货优先库存均还原到当前可用数量 后续进行重新分配
                        foreach (var invPair in item.Key.SkuInvOrgQty)
                        {
                            // An inventory recorded in SkuInvOrgQty at 10 whose AVAILABLE_QTY
                            // dropped to 6 during distribution goes back to 10 before the requests
                            // are redistributed.
                            invPair.Key.AVAILABLE_QTY = invPair.Value;
                        }

                        foreach (var group in skuRepGroup)
                        {
                            var skuRep = group.Key;
                            List<vinventory> invs = null;
                            if (skuInvs.ContainsKey(skuRep.SKU_ID))
                            {
                                // Keeps only the SKU's inventory at the SkuRep location that still
                                // has available quantity. If the SKU has no entry, an empty list
                                // is used instead.
                                invs = skuInvs[skuRep.SKU_ID].Where(n => n.AVAILABLE_QTY > 0 && n.LOC == skuRep.LOC).ToList();
                            }
                            if (invs == null)
                            {
                                invs = new List<vinventory>() { };
                            }
                            foreach (var item2 in group)
                            {
                                // If an uncompleted replenishment already targets this location,
                                // the request is skipped and keeps its existing ToLocInvs.
                                if (unCompletedSkuReplenishments.ContainsKey(skuRep.SKU_ID))
                                {
                                    if (unCompletedSkuReplenishments[skuRep.SKU_ID].Any(n => n.TO_LOC == skuRep.LOC))
                                    {
                                        continue;
                                    }
                                }
                                item2.ToLocInvs = invs;
                            }


                            //触发补货生成
                            triggerInvs.Add(new SkuLocVinventory
                            {
                                OwnerId = Owner.OWNER_ID,
                                SkuId = skuRep.SKU_ID,
                                LocId = skuRep.LOC,
                                SkuRep = skuRep,
                                Invs = invs
                            });


                            // Uncompleted replenishments into this location are collected and
                            // later appended to the replenishment service's list alongside the new
                            // ones.
                            var unCompletedSkuReps = GetSkuUncompletedReplenishments(skuRep.SKU_ID);
                            if (unCompletedSkuReps != null && unCompletedSkuReps.Count > 0)
                            {
                                skuRepetitions.AddRange(unCompletedSkuReps.Where(n => n.TO_LOC == skuRep.LOC));
                            }
                        }
                    }
                    // Read once after all lots. If it is missing, the BusinessException reaches
                    // the catch and the whole transaction rolls back.
                    replenishment_template rt = repo.GetByID<replenishment_template>(Template.REPLENISHMENT_TEMPLATE_ID);
                    if (rt == null)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("REPLENISHMENT_TEMPLATE_ID"), Template.REPLENISHMENT_TEMPLATE_ID));
                    }
                    var replenishmentService = unity.Resolve<IReplenishmentTaskService>();
                    // Steps run in this order: Init with template and wave, options, GeneratePre
                    // over every lot's requests, DisposeInv on the result, then the existing
                    // replenishments are appended before PickTriggerPreReplenishment.
                    replenishmentService.Init(rt, WaveId, true);
                    replenishmentService.SetOptions(new ReplenishmentTaskOptions()
                    {
                        IsRecordAllDisposeResult = true,
                        IsPreAllocated = IsReplenishmentPreAllocated
                    });

                    var replenishmentPres = replenishmentService.GeneratePre(ExceedStockupDetails.SelectMany(n => n.Value).ToList());
                    replenishmentService.DisposeInv(replenishmentPres);

                    replenishmentService.Replenishments.AddRange(skuRepetitions);

                    replenishmentService.PickTriggerPreReplenishment(triggerInvs);
                }

                // Commits are allowed again only after replenishment planning, if any, has
                // finished.
                unitofWorkWrap.ResetCommit();

                //其他操作
                unitofWorkWrap.OnlyCommitToUnitOfWork();
                //备货数据及其他变动的数据落地
                unitofWork.Commit(true);

                //更新订单状态
                if (stockupDetails != null && stockupDetails.Count > 0)
                {
                    // Runs only when stock-up rows were produced. Its separate commit is still
                    // inside the same transaction.
                    UpdateShippOrderStatus();
                    unitofWork.Commit(true);
                }

                //更新波次状态
                stockupService.UpdateWaveStatusById(service.Order, service.AllOrderIds);
                unitofWork.Commit(true);

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the original exception with its stack trace after the
                // rollback.
                transaction.Rollback();
                throw;
            }
            finally
            {
                transaction?.Dispose();
            }
            #endregion
        }
    }
}
