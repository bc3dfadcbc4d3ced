/*
 * Builds the stock-up plan for one shipping wave. Stockup loads the wave's order details, checks
 * them, and groups them into lots. It then caches SKU and pack data and intercepts orders. Each
 * lot is allocated by customer against inventory, with unfinished replenishments and unfinished
 * stock-ups elsewhere taken into account. Lots that need more stock record replenishment requests
 * in ExceedStockupDetails. The resulting stock-up details are queued with commits blocked. Inside
 * a ReadCommitted transaction, replenishment is planned for those lots, then everything is
 * committed and order and wave statuses are updated. Several lazily filled fields hold
 * per-instance state between these steps.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.Extensions;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.API;
using SCM.WMS7.DTO.Mobile;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.IService;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Api;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using Quantum.Framework;
using Microsoft.EntityFrameworkCore;
using SCM.WMS7.Service.Inventory;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 波次备货-货品追踪备货策略
    /// </summary>
    public partial class ShippingWaveStoreMulitLotStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// Container used later to resolve the replenishment task service.
        /// </summary>
        private IWmsWorkContext unity;
        /// <summary>
        /// Source of the wave order, its template and all order ids in the wave; WaveId, Template
        /// and Owner read through it on every access.
        /// </summary>
        private ShippingWaveService service;
        private WaveStockupService stockupService;
        /// <summary>
        /// 货主信息
        /// </summary>
        private CacheOwnerInfo ownerInfo;

        private ISkuPackService skuPackService;
        private CrudRepositoryBase repo;

        private DistributeRuleService ruleService;
        private StockupProcessor process;

        /// <summary>
        /// unitofWork owns the database context that the transaction is opened on; unitofWorkWrap
        /// receives the inserted stock-up details and controls when commits are allowed.
        /// </summary>
        private ShippingOrderRelatedData relatedData;
        private UnitOfWork<scmwmsContext> unitofWork;
        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        #region Queries

        /// <summary>
        /// Reset clears these three fields; the UniqueKeys auto-property below is separate and is
        /// not cleared by it.
        /// </summary>
        string[] uniqueKeys;
        string[] fromLocUniqueKeys;
        string[] toLocUniqueKeys;

        /// <summary>
        /// 唯一键(I:货主 S:货品 P:转换系数 L:库存状态 T：跟踪号 M：批次属性 D:生产日期 E:失效日期 O:原产地 W:库宽 C:库长 H:库高 V:库容 Q:数量 N:序列号 G:标签号)
        /// </summary>
        string[] UniqueKeys { get; set; }

        /// <summary>
        /// Filled by Stockup with the distinct CUSTOMER_ID values of the order details; Customers
        /// queries on first read.
        /// </summary>
        List<string> customerIds;
        List<customer> customers;
        /// <summary>
        /// 货主客户名称
        /// </summary>
        public List<customer> Customers
        {
            get
            {
                // Queries only once per cache: a null customerIds leaves Customers null, and an
                // empty query result is cached as an empty list, not re-queried until Reset.
                if (customers == null && customerIds != null)
                {
                    customers = repo.GetByQuery<customer>(n => customerIds.Contains(n.CUSTOMER_ID));
                }
                return customers;
            }
        }

        /// <summary>
        /// Containers for the same customer ids, loaded once per Stockup call.
        /// </summary>
        List<customer_container> customerContainers;

        List<constraints_detail> constrainDetails;

        List<string> locUsages;
        /// <summary>
        /// 备货范围
        /// </summary>
        public List<string> LocUsages
        {
            get
            {
                // With no template, the value stays null and is retried on the next read.
                if (locUsages == null && Template != null)
                {
                    if (!string.IsNullOrEmpty(Template.WAVE_STOCKUP_SCOPE))
                    {
                        // "A,B" gives ["A","B"]; items are not trimmed and empty entries are kept,
                        // so "A,,B" yields an empty middle item.
                        locUsages = Template.WAVE_STOCKUP_SCOPE.Split(',').ToList();
                    }
                    else
                    {
                        // A blank scope is cached as an empty list, so it is not recomputed.
                        locUsages = new List<string>() { };
                    }
                }
                return locUsages;
            }
        }

        List<string> locGroups;
        List<string> LocGroups
        {
            get
            {
                // Never returns null; starts as an empty list.
                if (locGroups == null)
                {
                    locGroups = new List<string>() { };
                }
                return locGroups;
            }
        }
        readonly Type orderDetailType = typeof(v_shipping_detail_list);
        readonly Type vinvType = typeof(vinventory);
        readonly List<int> invalidStatus = new List<int>() { 11, 2, 3 };

        /// <summary>
        /// Set per lot while stock-up details are created; Stockup moves it into its own list and
        /// clears it, then reassigns it to the final decorated list that is inserted.
        /// </summary>
        List<shipping_stockup_detail> stockupDetails;
        /// <summary>
        /// The flag, not the list, marks that filters were built, so GenerateLocFilters runs once
        /// even when it returns null (IsFilterLoc then stays false).
        /// </summary>
        bool isGenerateLocFilter = false;
        List<string> filterLocIds;

        /// <summary>
        /// Keyed by lot; each value is the replenishment request list handed to
        /// CreateStockupDetails for that lot.
        /// </summary>
        Dictionary<LotGroupInfo, List<ReplenishmentPreViewRequestDTO>> ExceedStockupDetails { get; set; }

        /// <summary>
        /// Key "|orderId|orderLineId|" maps to the floor of the largest existing LINE_ID for that
        /// line; e.g. LINE_ID values 3.1 and 3.2 give 3.
        /// </summary>
        Dictionary<string, decimal> lineIdMap;
        /// <summary>
        /// Unfinished replenishments grouped by SKU_ID, loaded fresh on each Stockup call.
        /// </summary>
        Dictionary<string, List<replenishment>> unCompletedSkuReplenishments;
        Dictionary<string, Dictionary<string, replenishment[]>> skuUncompletedSkuReplenishments;
        List<vinventory> uncompletedRepenishmentInvs;

        Dictionary<string, List<shipping_stockup_detail>> otherUnCompletedStockups;
        Dictionary<string, Dictionary<string, shipping_stockup_detail[]>> otherSkuUnCompletedStockups;

        /// <summary>
        /// 获取拆零移动生成过滤库位
        /// </summary>
        /// <returns></returns>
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

        bool IsFilterLoc => FilterLocIds != null;

        /// <summary>
        /// 是否追踪Lpn
        /// </summary>
        /// <returns></returns>
        bool IsTrackLpn
        {
            get
            {
                // Recomputed on every read from the constraint detail; false when none exists.
                var constrainDetail = GetConstrainDetail();
                return (constrainDetail != null) && (constrainDetail.TRACK_LPN == 1);
            }
        }

        /// <summary>
        /// 即便不追踪标签号，仍然混Lpn备货，同库位、同iqt存在不同L值，由外部合并处理
        /// </summary>
        /// <returns></returns>
        protected virtual bool IsNoTrackLpnMergeInvWithLpn { get; } = false;

        /// <summary>
        /// 补货是否预分配，不预分配的话备货可能会从多个库存库位进行备货导致补货移动指令需要部分完成
        /// 因此备货和补货需匹配，要么同时预分配 要么同时不预分配
        /// </summary>
        protected virtual bool IsReplenishmentPreAllocated { get; } = false;

        /// <summary>
        /// Always null.
        /// </summary>
        public List<SyncResult> FailResults => null;

        #endregion

        #region Queries

        string WaveId => service.Order.WAVE_ID;
        wave_template Template => service.Template;
        owner Owner => ownerInfo.GetOwner(service.Order.OWNER_ID, false);
        string SkuOwnerId
        {
            get
            {
                var owner = Owner;
                // When the owner has no separate SKU owner, the owner's own id is used.
                if (string.IsNullOrEmpty(owner.SKU_OWNER_ID))
                    return owner.OWNER_ID;
                return owner.SKU_OWNER_ID;
            }
        }

        /// <summary>
        /// 按拣选单元拆分
        /// </summary>
        bool IsDistributeByPickUnit => !string.IsNullOrEmpty(Template.PICK_UNIT);

        /// <summary>
        /// Clears lazily cached lookups so they reload on next access.
        /// </summary>
        void Reset()
        {
            customerIds = null;
            customers = null;
            locUsages = null;
            uniqueKeys = fromLocUniqueKeys = toLocUniqueKeys = null;
        }

        #endregion

        public void Stockup()
        {
            var owner = Owner;
            #region 计算订单明细
            // Order details of the wave, checked before any grouping.
            var distinctOrderDetails = GetOrderDetails(WaveId);
            CheckOrderDetail(distinctOrderDetails);
            #endregion

            #region 批次分组
            // Each lot holds per-SKU order details used to derive the SKU list below.
            var lots = LotGroupOrderDetails(distinctOrderDetails);
            #endregion

            #region 缓存SkuInfo
            // Distinct SKU ids across all lots, reused for the replenishment and stock-up lookups
            // below.
            var skus = lots.SelectMany(n => n.SkuOrderDetails.Keys).Distinct().ToList();
            CacheSkuInfo(skus);
            var packCodes = distinctOrderDetails.Select(n => n.PACK_ID).Distinct().ToList();
            CachePackInfo(packCodes);
            #endregion

            #region 订单拦截
            // Interception runs after caching and before any stock-up data is generated.
            InterceptOrder(distinctOrderDetails);
            #endregion

            #region 生成待备货数据

            var waveStockupDetails = new List<WaveOrderStockupDetail>();

            var orderIds = service.AllOrderIds;
            //订单号+订单行号+序列号 已备数量（通常是总数量为1的在订单明细）
            lineIdMap = repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID)).GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID }).
                Select(n => new { n.Key.SHIPPING_ORDER_ID, n.Key.ORDER_LINE_ID, LINE_ID = n.Max(m => m.LINE_ID) }).ToList().ToDictionary(n => string.Format("|{0}|{1}|", n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID), n => Math.Floor(n.LINE_ID));

            // Must be set before CheckCustomers and the container query.
            customerIds = distinctOrderDetails.Select(n => n.CUSTOMER_ID).Distinct().ToList();
            CheckCustomers();
            customerContainers = repo.GetByQuery<customer_container>(n => customerIds.Contains(n.CUSTOMER_ID));

            // Replaced on every call so lots from a previous run are not replanned.
            ExceedStockupDetails = new Dictionary<LotGroupInfo, List<ReplenishmentPreViewRequestDTO>>();

            #region 1.0 计算未完成补货和备货 并落地备货明细
            // Drops the "LOC" key from UniqueKeys when LPNs are not tracked but merging with LPN
            // is on; the change persists on this instance, and nothing happens if "LOC" is absent.
            if (!IsTrackLpn && IsNoTrackLpnMergeInvWithLpn)
            {
                var tempKeys = UniqueKeys.ToList();
                tempKeys.Remove("LOC");
                UniqueKeys = tempKeys.ToArray();
            }

            //未完成补货 key:sku_id
            unCompletedSkuReplenishments = GetUnConfirmReplenishments(skus).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            // Formatting runs on the grouped dictionary before any lot is allocated.
            FormatUnConfirmReplenishments(unCompletedSkuReplenishments);

            //未完成备货
            var unCompletedStockups = GetUnCompletedStockups(skus);
            skuUncompletedSkuReplenishments = new Dictionary<string, Dictionary<string, replenishment[]>>();
            // Stock-ups already reserved by other orders, derived from the wave's details and all
            // unfinished stock-ups for these SKUs.
            otherUnCompletedStockups = CalcStockuped(distinctOrderDetails, unCompletedStockups);
            otherSkuUnCompletedStockups = new Dictionary<string, Dictionary<string, shipping_stockup_detail[]>>();

            var generatedStockups = new List<shipping_stockup_detail>();
            // Lots are allocated in order, so earlier lots affect the inventory seen by later
            // ones.
            foreach (var lot in lots)
            {
                var result = DistributeByCustomer(lot);
                #region 检查是否超备 是否存在备货不足情况 存在则重新计算备货 

                if (result.Count > 0)
                {
                    // The empty list is registered in the dictionary before CreateStockupDetails
                    // fills it, so the same reference collects the requests.
                    var reps = new List<ReplenishmentPreViewRequestDTO>();
                    ExceedStockupDetails.Add(lot, reps);
                    //由于当前 item lot 已经生成了备货 因此 otherSkuUnCompletedStockups 会取到自身生成的并未落地的备货信息 导致备货重新计算时 库存只会取到并未真正使用的库存 因此该方法会出问题
                    CreateStockupDetails(result, lot, reps);

                    #region 运行前面会进行备货落地 因此统计结果 然后清空
                    // Collected and cleared after each lot so the next lot starts with no pending
                    // details.
                    if (this.stockupDetails != null)
                    {
                        generatedStockups.AddRange(this.stockupDetails);
                        this.stockupDetails = null;
                    }
                    #endregion
                }
                #endregion
                // Results of every lot are gathered, including empty ones, for the quota check.
                waveStockupDetails.AddRange(result);
            }

            //汇总检查是否配额不足 配额不足则抛出异常
            CheckDistributeInv(waveStockupDetails);

            // Order details are merged per lot, group and customer to decorate the generated
            // stock-ups.
            var groupInfoCustomerOrderDetails = MergeGroupInfoCustomerOrderDetails(lots);

            stockupDetails = DecoratorStockups(groupInfoCustomerOrderDetails, generatedStockups);

            //1.0 备货落地
            unitofWorkWrap.Insert(stockupDetails);
            // The inserted details stay uncommitted until replenishment planning has run.
            unitofWorkWrap.ProhibitCommit();
            #endregion

            // Committing the order and wave updates inside one transaction makes them succeed or
            // fail together.
            var transaction = unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted);
            try
            {


                //2.0 处理由于补货分配库存量大于库存现存量产生的补货及分配问题
                if (ExceedStockupDetails != null && ExceedStockupDetails.Count > 0)
                {
                    // Unfinished replenishments to the same target locations, added to the
                    // replenishment service before triggering.
                    var skuRepetitions = new List<replenishment>();
                    var triggerInvs = new List<SkuLocVinventory>();
                    foreach (var item in ExceedStockupDetails)
                    {
                        // Per-SKU inventories belonging to this lot.
                        var skuInvs = item.Key.SkuInvs;

                        var skuRepGroup = item.Value.GroupBy(n => n.SkuRep).ToArray();

                        //将所有补货优先库存均还原到当前可用数量 后续进行重新分配
                        foreach (var invPair in item.Key.SkuInvOrgQty)
                        {
                            // Restores each inventory's AVAILABLE_QTY to its stored original value
                            // before replanning.
                            invPair.Key.AVAILABLE_QTY = invPair.Value;
                        }

                        // One group per target SKU and location.
                        foreach (var group in skuRepGroup)
                        {
                            var skuRep = group.Key;
                            List<vinventory> invs = null;
                            if (skuInvs.ContainsKey(skuRep.SKU_ID))
                            {
                                // Only inventories at the replenishment location with positive
                                // available quantity; a SKU with none gets an empty list.
                                invs = skuInvs[skuRep.SKU_ID].Where(n => n.AVAILABLE_QTY > 0 && n.LOC == skuRep.LOC).ToList();
                            }
                            if (invs == null)
                            {
                                invs = new List<vinventory>() { };
                            }
                            foreach (var item2 in group)
                            {
                                // Requests whose location already has an unfinished replenishment
                                // are not given target inventories.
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


                            // Pending replenishments for this SKU that already target the same
                            // location are kept.
                            var unCompletedSkuReps = GetSkuUncompletedReplenishments(skuRep.SKU_ID);
                            if (unCompletedSkuReps != null && unCompletedSkuReps.Count > 0)
                            {
                                skuRepetitions.AddRange(unCompletedSkuReps.Where(n => n.TO_LOC == skuRep.LOC));
                            }
                        }
                    }
                    // A wave that needs replenishment must have a valid replenishment template,
                    // else a BusinessException stops the stock-up.
                    replenishment_template rt = repo.GetByID<replenishment_template>(Template.REPLENISHMENT_TEMPLATE_ID);
                    if (rt == null)
                    {
                        throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("REPLENISHMENT_TEMPLATE_ID"), Template.REPLENISHMENT_TEMPLATE_ID));
                    }
                    var replenishmentService = unity.Resolve<IReplenishmentTaskService>();
                    replenishmentService.Init(rt, WaveId, true);
                    replenishmentService.SetOptions(new ReplenishmentTaskOptions()
                    {
                        IsRecordAllDisposeResult = true,
                        IsPreAllocated = IsReplenishmentPreAllocated
                    });

                    // All requests from every lot are planned together, then inventory is disposed
                    // for the planned result.
                    var replenishmentPres = replenishmentService.GeneratePre(ExceedStockupDetails.SelectMany(n => n.Value).ToList());
                    replenishmentService.DisposeInv(replenishmentPres);

                    // Existing unfinished replenishments are added before triggering so the
                    // trigger sees them.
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
                    // Order statuses change only when stock-up details were produced.
                    UpdateShippOrderStatus();
                    unitofWork.Commit(true);
                }

                //更新波次状态
                stockupService.UpdateWaveStatusById(service.Order, service.AllOrderIds);
                // Wave status is updated from the wave order and all its order ids.
                unitofWork.Commit(true);

                // Earlier unit-of-work commits become permanent only here.
                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Any failure undoes all commits in this transaction and rethrows with the
                // original stack.
                transaction.Rollback();
                throw;
            }
            finally
            {
                // Disposal runs on success and failure.
                transaction?.Dispose();
            }
            #endregion
        }

    }
}
