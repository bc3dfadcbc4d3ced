/*
 * Plans stock-up rows for one shipping wave and, when IsCommit is true, saves them and moves order
 * and wave status forward. Stockup runs a fixed sequence. Wave order lines are grouped by SKU, two
 * detail user fields and customer. Inventory is read by raw SQL, merged per tracking key and
 * reduced by open stock-ups. A distribution rule spreads each SKU's available quantity over the
 * customer groups. Processors turn each group into shipping_stockup_detail rows, which are then
 * shared out evenly over their receipts' equipment numbers. The steps hand data to each other
 * through instance fields, so their call order matters.
 */
namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Dynamic.Core;
    using System.Linq.Expressions;
    using System.Reflection;
    using System.Text;
    using Microsoft.EntityFrameworkCore.Storage;
    using Quantum.Applications;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.EFEx;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Reflection;
    using Quantum.FrameWorkCore.WebUI;
    using SCM.Contract.WebWork;
    using SCM.WMS7.DTO.Api;
    using SCM.WMS7.DTO.Enum;
    using SCM.WMS7.DTO.Other;
    using SCM.WMS7.DTO.Query;
    using Model.Models;
    using SCM.WMS7.Service.Common.EFEx;
    using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor;
    using SCM.WMS7.Service.InventoryManage;
    using SCM.WMS7.Service.Outbound;
    using DataNull = SCM.WMS7.DTO.Enum.DataNull;
    using Log = Quantum.FrameWorkCore.Log;
    using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

    public partial class ShippingWaveZALMEZOStockupStrategy : IShippingWaveStockupModeStrategy
    {
        /// <summary>
        /// Collaborators below are resolved once from the work context in the constructor; only
        /// service can be swapped later, through SetShippingWaveService.
        /// </summary>
        private Quantum.Framework.IWmsWorkContext unity;
        private ShippingWaveService service;
        private WaveStockupService stockupService;
        private CacheOwnerInfo ownerInfo;

        private SCM.WMS7.Service.Common.Cache.CacheLocationData locInfo;

        private CrudRepositoryBase repo;
        private ShippingOrderRelatedData relatedData;
        private SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor process;
        private SCM.WMS7.Service.Common.Processor.StockupProcessor detailProcess;

        private UnitOfWork<scmwmsContext> unitofWork;
        /// <summary>
        /// WaveId and Template read through service on every access, so they follow whatever
        /// service is current.
        /// </summary>
        protected string WaveId => service.Order.WAVE_ID;
        protected wave_template Template => service.Template;

        /// <summary>
        /// Holds the failures of the latest Stockup run; the list is created only in Reset, so it
        /// is null until Stockup has run once.
        /// </summary>
        public List<SyncResult> FailResults => orderDetailFails;

        /// <summary>
        /// Looked up in the owner cache on every access, using the owner of the wave's order.
        /// </summary>
        private owner Owner => ownerInfo.GetOwner(service.Order.OWNER_ID);

        /// <summary>
        /// Reading this triggers the one-time location filter query behind FilterLocIds; null there
        /// means the template defines no location filter.
        /// </summary>
        bool IsFilterLoc => FilterLocIds != null;

        private UnitOfWorkWrap<scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// Resolves every collaborator up front; service and stockupService are cast with as, so
        /// they are null if the context supplies a different implementation.
        /// </summary>
        public ShippingWaveZALMEZOStockupStrategy(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
            service = unity.Resolve<SCM.WMS7.Service.IService.IShippingWaveService>() as ShippingWaveService;
            stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            locInfo = unity.Resolve<SCM.WMS7.Service.Common.Cache.CacheLocationData>();
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<ShippingOrderRelatedData>();
            process = unity.Resolve<SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor>();
            detailProcess = unity.Resolve<SCM.WMS7.Service.Common.Processor.StockupProcessor>();
            unitofWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();
            ruleService = unity.Resolve<DistributeRuleService>();
        }

        #region 数据缓存
        /// <summary>
        /// Flat list of every wave order line that passed the query in GetWaveOrderStockupDetails;
        /// GetSkuInvs reads inventory filter values from it.
        /// </summary>
        private List<v_shipping_detail_list> allOrderDetails;
        /// <summary>
        /// Receipt ids of all merged inventory rows, filled by CalcStockupInvs and read by
        /// GenerateStockupDetails to find equipment numbers.
        /// </summary>
        private List<string> receiptIds;
        private List<string> allSkuIds;

        private Dictionary<string, decimal> lineIdMap;
        /// <summary>
        /// First deep copy of each SKU's inventory list seen in GenerateStockupDetails, used
        /// afterwards to find that SKU's receipts; Reset does not clear it, so entries carry over
        /// to later Stockup calls on the same instance.
        /// </summary>
        private Dictionary<string, List<vinventory>> skuInvsCache = new Dictionary<string, List<vinventory>>();
        /// <summary>
        /// Wave order lines keyed by SKU, SOD_UDF2, SOD_UDF3, customer id and customer name;
        /// lookups scan the keys field by field instead of using dictionary hashing.
        /// </summary>
        protected Dictionary<GroupInfo, List<v_shipping_detail_list>> skuOrderDetails;
        private Dictionary<string, List<vinventory>> skuInvs;
        /// <summary>
        /// Open stock-up details per SKU (status 10 or 20, stock-up quantity above picked
        /// quantity), loaded in CalcStockupInvs.
        /// </summary>
        private Dictionary<string, List<shipping_stockup_detail>> stockupeds;


        public List<shipping_stockup_detail> NewStockups { get; private set; }

        #endregion

        private DistributeRuleService ruleService;

        private List<string> locUsages;
        private List<string> filterLocIds;
        /// <summary>
        /// Separate flag because GenerateLocFilters can return null as a meaningful "no filter"
        /// result, which a null check alone would re-query on every access.
        /// </summary>
        private bool isGenerateLocFilter = false;

        private List<SyncResult> orderDetailFails;
        private WaveStockupOptions options;
        private List<vinventory> uncompletedRepenishmentInvs;
        /// <summary>
        /// Built lazily on first read and then kept for the life of the instance; Reset does not
        /// clear it.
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
        /// <summary>
        /// Splits the template's WAVE_STOCKUP_SCOPE on commas into location usage codes; an empty
        /// scope gives an empty list, and with no Template the value stays null. Reset clears it so
        /// each run re-reads the template.
        /// </summary>
        public List<string> LocUsages
        {
            get
            {
                if (locUsages == null)
                {
                    if (Template != null)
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
                }

                return locUsages;
            }
        }

        /// <summary>
        /// Replaces the wave service; Template, WaveId and Owner read through it, so they switch as
        /// well.
        /// </summary>
        public void SetShippingWaveService(ShippingWaveService service)
        {
            this.service = service;
        }

        /// <summary>
        /// 重置
        /// </summary>
        private void Reset()
        {
            allSkuIds = null;
            allOrderDetails = null;
            locUsages = null;

            uncompletedRepenishmentInvs = null;
            orderDetailFails = new List<SyncResult>();
        }

        /// <summary>
        /// Subclasses can return false to compute NewStockups without inserting anything or
        /// changing any status.
        /// </summary>
        protected virtual bool IsCommit => true;

        /// <summary>
        /// When a subclass returns false, CheckHasAllocateRule accepts a template with no allocate
        /// rule.
        /// </summary>
        protected virtual bool IsForceSettingAllocatedRule => true;

        /// <summary>
        /// Entry point. The order of steps is fixed because each one reads fields set by the ones
        /// before it; any BusinessException thrown by a check stops the run before anything is
        /// written.
        /// </summary>
        public void Stockup()
        {
            Reset();
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("开始备货");
            //获取分配规则
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("获取分配规则");
            // Null when the template has no allocate rule id or the rule has no detail rows.
            var ruleDetail = GetAllocateRule();
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("检查分配规则");
            CheckHasAllocateRule(ruleDetail);

            // Captured before distribution so the line-id map covers every order of the wave, not
            // only those that end up with stock-up rows.
            var orderIds = service.AllOrderIds;
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("根据波次单获取备货明细");
            // Also fills skuOrderDetails, which the next two lines and most later steps depend on.
            var orderDetails = GetWaveOrderStockupDetails(service.Order.WAVE_ID);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("检查备货明细");
            CheckStockupDetails(orderDetails);
            allOrderDetails = skuOrderDetails.SelectMany(n => n.Value).ToList();
            // allOrderDetails and allSkuIds must be set before GetSkuInvs and CalcStockupInvs,
            // which read both.
            allSkuIds = skuOrderDetails.Keys.Select(d => d.SKU_ID).Distinct().ToList();

            Quantum.FrameWorkCore.Log.LogEx.LogInfo("获取库存");
            skuInvs = GetSkuInvs(ruleDetail);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("检查库存");
            CheckHasInvs(skuInvs);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("扣减备货量");
            // Takes out quantity already held by open stock-ups and drops SKUs with nothing left,
            // so the second check can fail even when the first one passed.
            skuInvs = CalcStockupInvs(skuInvs);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("检查库存");
            CheckHasInvs(skuInvs);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("货品信息缓存");
            CacheSkuInfo(allSkuIds);
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("计算分货");
            // The returned list keeps only rows whose DISTRIBUTE_QTY ends up positive; rows of
            // SKUs without available inventory drop out here.
            orderDetails = DistributeByCustomer(orderDetails);
            
                                                                
            // Loaded after distribution but before generation, since the processors number new
            // lines from the highest existing line id per order line.
            SetOrderLineMap(orderIds);
            
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("生成备货明细");
            var stockups = GenerateStockupDetails(orderDetails);

            // Set before the IsCommit check, so a subclass that does not commit can still read the
            // planned rows.
            NewStockups = stockups;
            if (stockups.Count == 0)
            {
                return;
            }
            if (!IsCommit)
            {
                return;
            }

            orderIds = stockups.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            Quantum.FrameWorkCore.Log.LogEx.LogInfo("批量新增备货明细");
            repo.BatchInsert(stockups.ToArray());
            // The status updates run in one database transaction; any failure rolls it back and
            // rethrows.
            using (var tran = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    //保存操作
                    Commit();
                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("更新订单状态 ");
                    UpdateShippOrderStatus(stockups);
                    unitofWork.Commit();

                    Quantum.FrameWorkCore.Log.LogEx.LogInfo("处理波次单的备货状态");
                    // Recomputes the wave's stock-up status from all of its orders; it runs after
                    // the order updates are committed inside the transaction, so it sees them.
                    this.stockupService.UpdateWaveStatusById(service.Order, service.AllOrderIds);
                    unitofWork.Commit();
                    tran.Commit();
                    return;
                }
                catch (Exception ex)
                {
                    tran.Rollback();
                    throw ex;
                }
            }
        }

        /// <summary>
        /// Merges inventory rows that share a tracking key and subtracts the outstanding quantity
        /// of open stock-ups with the same key. It replaces each SKU's list in place and removes
        /// SKUs left with no availability. It also refills receiptIds, so it must run before
        /// GenerateStockupDetails.
        /// </summary>
        protected virtual Dictionary<string, List<vinventory>> CalcStockupInvs(Dictionary<string, List<vinventory>> skuInvs)
        {

            var ownerId = service.Order.OWNER_ID;

            //查询备货
            var list = service.StockupRuleTrackFilters.Select(m => m.FIELD_ID).ToList();
            list.Add("LOC");
            list.Add("LPN_ID");
            list.Add("CASE_ID");
            var uniqueKeys = list.Distinct().ToArray();

            receiptIds = new List<string>();

            Func<vinventory, string> distrinctFunc = (vinventory n) =>
            {
                return CommonMethod.GenerateUniqueKey(n, uniqueKeys);
            };
            // Merges one key group by mapping a copy of its first row and summing the quantity
            // columns, e.g. two rows at the same location with AVAILABLE_QTY 5 and 3 become one
            // row with 8. It records every row's receipt id on the way.
            Func<IGrouping<string, vinventory>, (string Key, vinventory Inv)> groupFunc = (IGrouping<string, vinventory> n) =>
            {
                var inv = n.First();
                var newInv = WmsAutoMapper.Mapper.Map<vinventory, vinventory>(inv);
                newInv.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY);
                newInv.INV_QTY = n.Sum(m => m.INV_QTY);
                newInv.ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY);
                newInv.PICKED_QTY = n.Sum(m => m.PICKED_QTY);
                newInv.HOLD_QTY = n.Sum(m => m.HOLD_QTY);
                receiptIds.AddRange(n.Select(d => d.RECEIPT_ID));
                return (n.Key, newInv);
            };
            Func<shipping_stockup_detail, string> stockupDistrinctFunc = (shipping_stockup_detail n) =>
            {
                return CommonMethod.GenerateUniqueKey(n, uniqueKeys);
            };

            // Reads without tracking, so the LPN_ID and CASE_ID rewrites below change only the
            // in-memory copies used for key building.
            stockupeds = repo.GetByQuery<shipping_stockup_detail>(q =>
                  q.OWNER_ID == ownerId
                  && allSkuIds.Contains(q.SKU_ID)
                  && new int[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC)
                  && (q.STOCKUP_QTY - q.PICKED_QTY > (decimal?)0)
                  , asNoTracking: true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            // Blank LPN_ID and CASE_ID are set to DataNull.TheNull before keys are built, so a
            // blank value and a null value give the same key.
            foreach (var stockup in stockupeds)
            {
                foreach (var ved in stockup.Value)
                {
                    if (string.IsNullOrEmpty(ved.LPN_ID))
                    {
                        ved.LPN_ID = DataNull.TheNull;
                    }
                    if (string.IsNullOrEmpty(ved.CASE_ID))
                    {
                        ved.CASE_ID = DataNull.TheNull;
                    }
                }
            }
            // Empty SKUs are collected and removed after the loop, because removing dictionary
            // entries while enumerating it would throw.
            var removeKeys = new List<string>();
            foreach (var skuInv in skuInvs)
            {
                var skuId = skuInv.Key;
                var vinvs = skuInv.Value;
                var groups = vinvs.GroupBy(distrinctFunc).Select(groupFunc).ToList();
                //扣掉已经备货
                //扣掉已经生成的备货数量
                var stockupskus = stockupeds.ContainsKey(skuId) ? stockupeds[skuId] : null;
                var stockupskuGroups = stockupskus?.GroupBy(stockupDistrinctFunc).ToDictionary(n => n.Key, n => n.ToArray());
                foreach (var group in groups)
                {
                    var inv = group.Inv;
                    // Outstanding quantity is the sum of STOCKUP_QTY minus PICKED_QTY over the
                    // stock-ups with the same key; a null total counts as zero.
                    var skuStockup = stockupskuGroups != null && stockupskuGroups.ContainsKey(group.Key) ? stockupskuGroups[group.Key].Sum(n => n.STOCKUP_QTY - n.PICKED_QTY).GetValueOrDefault() : decimal.Zero;
                    if (skuStockup > decimal.Zero)
                    {
                        // With 10 available and 4 outstanding, allocated grows by 4 and 6 stays
                        // available. With 3 available and 4 outstanding, allocated grows by 3 and
                        // availability drops to 0. The leftover 1 is not carried to other groups
                        // of the SKU.
                        if (inv.AVAILABLE_QTY >= skuStockup)
                        {
                            inv.ALLOCATED_QTY += skuStockup;
                            inv.AVAILABLE_QTY -= skuStockup;
                            skuStockup = default(decimal);
                        }
                        else
                        {
                            inv.ALLOCATED_QTY += inv.AVAILABLE_QTY??0;
                            skuStockup -= inv.AVAILABLE_QTY??0;
                            inv.AVAILABLE_QTY = default(decimal);
                        }

                    }
                }

                // The list object stays the same but now holds only merged rows that still have
                // positive availability.
                skuInv.Value.Clear();
                skuInv.Value.AddRange(groups.Select(n => n.Inv).Where(n => (n.AVAILABLE_QTY??0) > (decimal)0));
                if (skuInv.Value.Count == 0)
                {
                    removeKeys.Add(skuId);
                }
            }

            if (removeKeys.Count > 0)
            {
                foreach (var remKey in removeKeys)
                {
                    skuInvs.Remove(remKey);
                }
            }

            return skuInvs;
        }

        /// <summary>
        /// Returns the first detail row of the template's allocate rule, or null when the template
        /// names no rule or the rule has no detail rows.
        /// </summary>
        protected virtual allocate_rule_detail GetAllocateRule()
        {
            string allocateRuleId = service.Template.ALLOCATED_RULE_ID;
            //获取分配规则详情
            if (!string.IsNullOrEmpty(allocateRuleId))
            {
                var ruleDetail = repo.GetByQuery<allocate_rule_detail>(n => n.ALLOCATE_RULE_ID == allocateRuleId, asNoTracking: true).FirstOrDefault();
                return ruleDetail;
            }
            return null;
        }

        /// <summary>
        /// An empty list, rather than null, tells GetVinventory to use only its default ordering.
        /// </summary>
        private List<rotation_rule_detail> GetRotationRule()
        {
            var rotationRuleId = service.Template.ROTATION_RULE;
            if (!string.IsNullOrEmpty(rotationRuleId))
            {
                var ruleList = repo.GetByQuery<rotation_rule_detail>(n => n.ROTATION_RULE_ID == rotationRuleId, asNoTracking: true);
                return ruleList;
            }
            return new List<rotation_rule_detail>();
        }

        private void CheckHasInvs(Dictionary<string, List<vinventory>> skuInvs)
        {
            if (skuInvs.Count == 0)
            {
                throw new BusinessException(C.R("没有可备货库存"));
            }
        }

        /// <summary>
        /// Tells apart a template with no allocate rule id from a rule id that has no detail row;
        /// both throw unless IsForceSettingAllocatedRule is false.
        /// </summary>
        private void CheckHasAllocateRule(allocate_rule_detail ruleDetail)
        {
            if (!IsForceSettingAllocatedRule)
            {
                return;
            }
            if (string.IsNullOrEmpty(service.Template.ALLOCATED_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("波次模板[{0}]没有设置分配规则"), service.Template.WAVE_TEMPLATE_ID));
            }
            else if (ruleDetail == null)
            {
                throw new BusinessException(string.Format(C.R("分配规则[{0}]没有分配规则明细"), service.Template.ALLOCATED_RULE_ID));
            }
        }

        private void CheckStockupDetails(List<WaveOrderStockupDetail> orderDetails)
        {
            if (orderDetails == null || orderDetails.Count == 0)
            {
                throw new BusinessException(C.R("没有可备货订单明细"));
            }
        }

        /// <summary>
        /// The highest stock-up line id of each order line of the orders, keyed "|order|line|".
        /// </summary>
        private void SetOrderLineMap(List<string> orderIds)
        {
            this.lineIdMap = repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID })
                .Select(n => new { n.Key.SHIPPING_ORDER_ID, n.Key.ORDER_LINE_ID, LINE_ID = n.Max(m => m.LINE_ID) })
                .ToList()
                .ToDictionary(n => $"|{n.SHIPPING_ORDER_ID}|{n.ORDER_LINE_ID}|", n => Math.Floor(n.LINE_ID));
        }

        /// <summary>
        /// Loads the wave's open order lines and keeps them, grouped, in skuOrderDetails. It
        /// returns one WaveOrderStockupDetail per group as the input to distribution.
        /// </summary>
        protected virtual List<WaveOrderStockupDetail> GetWaveOrderStockupDetails(string waveId)
        {
            // Lines whose warning status is Freeze are excluded.
            var invalidWarningStatus = (int)WarningStatus.Freeze.Ordinal();
            skuOrderDetails = new Dictionary<GroupInfo, List<v_shipping_detail_list>>();

            // Lines of cancelled, closed, allocated, picked or shipped orders are excluded.
            var invalidStatus = new List<int>()
                     {
                                            CommonStatus.Cancelled,
                     CommonStatus.Closed,
                     OrderStatus.Allocated,
                     OrderStatus.Picked,
                     OrderStatus.Shipped
                     };

            // Keeps lines not flagged for manual stock-up whose original quantity still exceeds
            // the stocked-up quantity. Rows are sorted by SOD_UDF3 descending and SOD_UDF2
            // ascending, then grouped in memory on five fields.
            var orderDetailsGroup = repo.GetQueryableByQuery<v_shipping_detail_list>(
                n => n.WAVE_ID == waveId
                && !invalidStatus.Contains(n.ORDER_STATUS_SC)
                && n.IS_MANUAL_STOCKUP == "N"
                && n.ORIGINAL_QTY > n.STOCKUP_QTY
                && n.WARNING_STATUS != invalidWarningStatus
                , true
            ).OrderByDescending(d => d.SOD_UDF3).ThenBy(d => d.SOD_UDF2).ToList().GroupBy(
                d => new
                {
                    d.SKU_ID,
                    d.SOD_UDF3,
                    d.SOD_UDF2,
                    d.CUSTOMER_ID,
                    d.CUSTOMER_NAME
                }).ToDictionary(n => n.Key, n => n.ToList());
            foreach (var skuOrder in orderDetailsGroup)
            {
                // Re-keys each group as a GroupInfo so other methods can match groups by field.
                skuOrderDetails.Add(new GroupInfo
                {
                    SKU_ID = skuOrder.Key.SKU_ID,
                    SOD_UDF2 = skuOrder.Key.SOD_UDF2,
                    SOD_UDF3 = skuOrder.Key.SOD_UDF3,
                    CUSTOMER_ID = skuOrder.Key.CUSTOMER_ID,
                    CUSTOMER_NAME = skuOrder.Key.CUSTOMER_NAME
                }, skuOrder.Value);
            }

            var orderDetails = new List<WaveOrderStockupDetail>();
            var sortNo = 0;
            foreach (var skuOrder in skuOrderDetails)
            {
                sortNo++;
                // SortNo numbers the groups from 1 in enumeration order; PACK_ID and OWNER_ID come
                // from the group's first line.
                var stdtl = new WaveOrderStockupDetail
                {
                    SortNo = sortNo,
                    SKU_ID = skuOrder.Key.SKU_ID,
                    ORIGINAL_QTY = skuOrder.Value.Sum(sd => sd.ORDER_QTY),
                    STOCKUP_QTY = skuOrder.Value.Sum(sd => sd.STOCKUP_QTY),
                    DISTRIBUTED_QTY = (decimal)0,
                    PALLET_QTY = (decimal)0,
                    PACK_ID = skuOrder.Value.FirstOrDefault()?.PACK_ID,
                    OWNER_ID = skuOrder.Value.FirstOrDefault()?.OWNER_ID,
                    UDF2 =  skuOrder.Key.SOD_UDF2,
                    UDF3 = skuOrder.Key.SOD_UDF3,
                    CUSTOMER_ID = skuOrder.Key.CUSTOMER_ID,
                    CUSTOMER_NAME = skuOrder.Key.CUSTOMER_NAME
                };
                // Quantity still to distribute. E.g. lines with ORDER_QTY 10 and 6 and STOCKUP_QTY
                // 4 and 0 give ORIGINAL_QTY 16, STOCKUP_QTY 4 and DISTRIBUTE_QTY 12.
                stdtl.DISTRIBUTE_QTY = stdtl.ORIGINAL_QTY.GetValueOrDefault() - stdtl.STOCKUP_QTY.GetValueOrDefault();                
                orderDetails.Add(stdtl);
            }
            return orderDetails;
        }

        /// <summary>
        /// Reads candidate inventory for all wave SKUs and groups it by SKU; when the stock-up rule
        /// has inventory filter fields, these become extra SQL conditions.
        /// </summary>
        protected virtual Dictionary<string, List<vinventory>> GetSkuInvs(allocate_rule_detail allocatedRuleDetail)
        {
            string first = service.Template.ALLOCATED_RULE_ID;
            List<vinventory> queryableElements = new List<vinventory>();
            var rotationRuleList = GetRotationRule();
            // Each filter field must carry one shared value across all wave order lines; that
            // value is then required on the inventory.
            if (service.StockupRuleHasInvFilter)
            {
                var invahd_filterfields = service.StockupRuleInvFilters;
                var invahd_fieldNames = service.StockupRuleInvFilters.Select(n => n.FIELD_ID).ToArray();
                StringBuilder invWhere = new StringBuilder();

                // "Y" puts the default inventory ordering ahead of the rotation rule ordering in
                // GetVinventory.
                var strategyFirst = allocatedRuleDetail.IS_ALLOCATE_STRATEGY_FIRST ?? "N"; //库存备货先扣筛选条件
                foreach (var invahdFilterfield in invahd_filterfields)
                {
                    // The filter field is looked up as a property of the order line view; a
                    // missing property throws.
                    var prop = ReflectionTool.GetPropertyInfoFromCache(typeof(v_shipping_detail_list), invahdFilterfield.FIELD_ID);
                    if (prop == null)
                    {
                        throw new BusinessException(string.Format("库存筛选条件[{0}]在订单明细中不存在",
                                        invahdFilterfield.FIELD_ID));
                    }
                    var filterValues = allOrderDetails.Select(n => prop.GetValue(n)).ToArray();
                    // If every line has value "A" for a field, inventory is limited to "A". Values
                    // "A" and "B" throw and name both values. All-null values pass but add no
                    // condition.
                    if (IsValidFilterValue(filterValues))
                    {
                        invWhere.Append(RenInventoryWhere(invahdFilterfield.FIELD_ID, filterValues.First()));
                    }
                    else
                    {
                        throw new BusinessException(string.Format("库存筛选条件[{0}]在订单明细中存在多个值{1}",
                                        invahdFilterfield.FIELD_ID, string.Join(",", filterValues.Distinct())));
                    }
                }

                queryableElements = GetVinventory(allSkuIds, strategyFirst, rotationRuleList, invWhere.ToString());
            }
            else
            {
                queryableElements = GetVinventory(allSkuIds, allocatedRuleDetail?.IS_ALLOCATE_STRATEGY_FIRST ?? "N", rotationRuleList);
            }
            return queryableElements.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
        }

        /// <summary>
        /// Moves the wrapper's pending changes into the unit of work first, so one commit saves
        /// both.
        /// </summary>
        private void Commit()
        {
            unitofWorkWrap.OnlyCommitToUnitOfWork();
            unitofWork.Commit();
        }

        /// <summary>
        /// Preloads outbound SKU data for the owner's SKU owner before processors need it.
        /// </summary>
        private void CacheSkuInfo(List<string> skuIds)
        {
            this.ownerInfo.CacheOutboundSkuInfoWithReps(Owner.SKU_OWNER_ID, skuIds.ToArray());
        }

        private void CacheLocInfo(List<string> locIds)
        {
            this.locInfo.RegisterIds(locIds);
        }

        /// <summary>
        /// 生成备货详情信息带货位
        /// </summary>
        /// <param name="waveOrderStockupDetails">DTO类型列表</param>
        /// <returns></returns>
        public List<shipping_stockup_detail> GenerateStockupDetails(List<WaveOrderStockupDetail> waveOrderStockupDetails)
        {
            var newStockupDetials = new List<shipping_stockup_detail>();
            var stockupUsedInfos = new List<StockupUsedInfo>();
            // Tracking filter field ids, passed to the processors.
            var distianctExpress = service.StockupRuleTrackFilters.Select(n => n.FIELD_ID).ToList();

            // Deduplicated before it is used in the query below; that query runs once per group
            // later in this method.
            receiptIds = receiptIds.Distinct().ToList();
            IQueryable<receipt_equipment_detail> receiptEquipmentDetails_query = repo.GetQueryableByQuery<receipt_equipment_detail>(d => receiptIds.Contains(d.RECEIPT_ID));

            // Maps equipment number to task number, so every group sharing an equipment number in
            // this call gets the same task number.
            var mixStockupNewNo = new Dictionary<string, string>();
            //生成备货信息
            foreach (var item in waveOrderStockupDetails)
            {
                // The processors append the rows they create to this list.
                List<shipping_stockup_detail> newStockups = new List<shipping_stockup_detail>();
                #region 新增备货的逻辑

                var skuId = item.SKU_ID;
                List<vinventory> newvinvList = null;
                List<vinventory> vinvList = null;
                //获取可用库存
                if (skuInvs.ContainsKey(skuId))
                {
                    vinvList = skuInvs[skuId];
                    newvinvList = WmsAutoMapper.Mapper.Map<List<vinventory>, List<vinventory>>(vinvList);
                    if (!skuInvsCache.ContainsKey(skuId))
                    {
                        skuInvsCache.Add(skuId, newvinvList);
                    }
                }

                //没有匹配库存，视为备货失败
                if (vinvList == null || vinvList.Count < 1)
                {
                    orderDetailFails.Add(new SyncResult { DATA_ID = skuId, ERROR_MSG = "没有满足条件的库存" });
                    //备货失败，匹配下一个备货行		
                    continue;
                }
                #endregion

                #region 订单详情行
                //按Sku和订单明细对应订单数量，完成的备货量，分布内容相同的订单明细，按照分配规则进行分配
                if (skuOrderDetails.Keys.FirstOrDefault(d => d.SKU_ID == skuId) != null)
                {
                    // Locations of the SKU's available inventory, narrowed to storage-usage
                    // locations, are handed to the processors.
                    var availlocIds = vinvList.Select(n => n.LOC).Distinct().ToList();
                    var availableloc = locInfo.Getlocationlist(availlocIds).Where(n => n.LOC_USAGE_SC == nameof(LocUsage.StorageLoc)).ToList();

                    //订单详情
                    var details = new List<v_shipping_detail_list>();
                    // Picks the order line group with the same five key fields as this row; if
                    // none matches, details stays empty.
                    foreach (var group in skuOrderDetails)
                    {
                        if (group.Key.SKU_ID == item.SKU_ID
                            && group.Key.SOD_UDF2 == item.UDF2
                            && group.Key.SOD_UDF3 == item.UDF3
                            && group.Key.CUSTOMER_ID == item.CUSTOMER_ID
                            && group.Key.CUSTOMER_NAME == item.CUSTOMER_NAME)
                        {
                            details = group.Value;
                            break;
                        }
                    }

                    // The processors fill newStockups and number lines from lineIdMap; they are
                    // given an empty replenishment list.
                    var processors = ShippingWaveStockupRALDATROProcessorBuilder.Build(repo, Template,
                         distianctExpress, lineIdMap, ownerInfo,
                        newStockups, Owner.SKU_OWNER_ID,
                        new List<replenishment>(),
                        null,
                        availableloc,
                        true, true,
                        uncompletedRepenishmentInvs, null, service.StockupRule
                        );
                    // If any processor throws, the message is recorded against the SKU and rows
                    // already created for this row are dropped, because newStockups is only added
                    // to the result after all processors succeed.
                    try
                    {
                        foreach (var processor in processors)
                        {
                            processor.Build(item, details, vinvList.ToList(), stockupUsedInfos);
                        }
                    }
                    catch (Exception ex)
                    {
                        orderDetailFails.Add(new SyncResult { DATA_ID = skuId, ERROR_MSG = ex.Message });
                        continue;
                    }
                    // Stamps the group's UDF3 and UDF2 on each row; the equipment split below
                    // groups on these two fields.
                    newStockups.ForEach(d =>
                    {
                        d.SSD_UDF5 = item.UDF3;
                        d.SSD_UDF6 = item.UDF2;
                    });
                    newStockupDetials.AddRange(newStockups);
                }

                #endregion
            }
            var groupedStockup = newStockupDetials.OrderBy(d => d.SSD_UDF5).ThenBy(d => d.SSD_UDF6).GroupBy(d => new { d.SSD_UDF5, d.SSD_UDF6, d.SKU_ID });

            var no = 1;
            foreach (var grd in groupedStockup)
            {
                //找到对应grd的vinventory
                var invs = skuInvsCache[grd.Key.SKU_ID];
                var skuReceipt = invs.Select(d => d.RECEIPT_ID);
                // Equipment numbers of the receipts behind the SKU's inventory, with duplicates
                // kept, so a number listed twice takes two shares.
                var invEquipment = receiptEquipmentDetails_query.Where(d => skuReceipt.Contains(d.RECEIPT_ID)).Select(d => d.EQUIPMENT_NO).ToList();
                // Without equipment the group keeps its rows as they are, and the group sequence
                // number is not advanced.
                if (invEquipment.Count == 0)
                {
                    continue;
                }

                var stockupsqly = grd.Sum(d => d.STOCKUP_QTY);
                // E.g. a group total of 10 over 3 equipment numbers gives remain 1, so the shares
                // are 4, 3 and 3: each share is Truncate(10/3) = 3, and the first takes one more.
                var remain = stockupsqly.Value % invEquipment.Count;
                // Largest rows are placed first, so fewer rows need splitting.
                var grdlist = grd.OrderByDescending(s => s.STOCKUP_QTY).ToList();
                for (int j = 0; j < invEquipment.Count; j++)
                {
                    //平分数量
                    var needAssinQty = Math.Truncate(stockupsqly.Value / invEquipment.Count);
                    if (remain > 0)
                    {
                        needAssinQty++;
                        remain--;
                    }

                    string stockupNewNo;
                    if (!mixStockupNewNo.ContainsKey(invEquipment[j]))
                    {
                        string newNo = NextNumGenService.GetInstance().GenNextNumStr("STOCKUP_TASK");
                        mixStockupNewNo.Add(invEquipment[j], newNo);
                    }
                    stockupNewNo = mixStockupNewNo[invEquipment[j]];

                    // Fills the current share with unassigned rows; rows that already carry
                    // SSD_UDF2 are skipped.
                    for (int i = 0; i < grdlist.Count; i++)
                    {
                        shipping_stockup_detail detail = grdlist[i];
                        if (needAssinQty <= 0)
                        {
                            break;
                        }
                        else if (string.IsNullOrEmpty(detail.SSD_UDF2))
                        {
                            // A row that fits inside the share is assigned to this equipment
                            // number and task number whole.
                            if (detail.STOCKUP_QTY <= needAssinQty)
                            {
                                needAssinQty -= detail.STOCKUP_QTY.Value;
                                detail.SSD_UDF2 = invEquipment[j];
                                detail.SSD_UDF1 = stockupNewNo;
                                detail.SSD_UDF3 = detail.SSD_UDF2;
                                detail.SSD_UDF4 = no.ToString();
                                detail.SSD_UDF5 = grd.Key.SSD_UDF5;
                                detail.SSD_UDF6 = grd.Key.SSD_UDF6;
                            }
                            else
                            {
                                // A row larger than the share is split. E.g. a row of 6 with share
                                // 4 keeps 4 and is assigned. A copy of 2 with blank SSD_UDF2 is
                                // inserted just after it, where the next equipment's pass picks it
                                // up.
                                shipping_stockup_detail newdetail = new shipping_stockup_detail();
                                newdetail = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(detail);
                                var orgStockup = detail.STOCKUP_QTY;
                                detail.STOCKUP_QTY = needAssinQty;
                                detail.SSD_UDF2 = invEquipment[j];
                                detail.SSD_UDF1 = stockupNewNo;
                                detail.SSD_UDF3 = detail.SSD_UDF2;
                                detail.SSD_UDF4 = no.ToString();
                                detail.SSD_UDF5 = grd.Key.SSD_UDF5;
                                detail.SSD_UDF6 = grd.Key.SSD_UDF6;

                                newdetail.SSD_UDF2 = "";
                                // The copy's LINE_ID is moved past the current row count so it
                                // does not repeat the original's line id.
                                newdetail.LINE_ID += newStockupDetials.Count + 1;

                                newdetail.STOCKUP_QTY = orgStockup - needAssinQty;

                                grdlist.Insert(i + 1, newdetail);
                                newStockupDetials.Add(newdetail);
                                needAssinQty = 0;
                            }
                        }
                    }
                }
                // SSD_UDF4 carries this sequence number, which advances once per group that had
                // equipment.
                no++;

                //设置为下一个值
                newStockupDetials.FindAll(s => string.IsNullOrEmpty(s.SSD_UDF2) && grd.Key.SKU_ID == s.SKU_ID && grd.Key.SSD_UDF5 == s.SSD_UDF5 && grd.Key.SSD_UDF6 == s.SSD_UDF6)
                    .ForEach(d =>
                    {
                        var stockuped = grdlist.FirstOrDefault(s => d.SHIPPING_ORDER_ID == s.SHIPPING_ORDER_ID && d.LINE_ID == s.LINE_ID && d.ORDER_LINE_ID == s.ORDER_LINE_ID && s.SKU_ID == d.SKU_ID && s.STOCKUP_QTY == d.STOCKUP_QTY);
                        d.SSD_UDF2 = stockuped?.SSD_UDF2;
                        d.SSD_UDF1 = stockuped?.SSD_UDF1;
                        d.SSD_UDF3 = stockuped?.SSD_UDF3;
                        d.SSD_UDF4 = stockuped?.SSD_UDF4;
                        d.SSD_UDF5 = stockuped?.SSD_UDF5;
                        d.SSD_UDF6 = stockuped?.SSD_UDF6;
                    });

            }
            return newStockupDetials;
        }

        /// <summary>
        /// Outstanding quantity clamped at zero, with nulls counted as 0: stock-up 8 and
        /// distributed 3 gives 5; 8 and 10 gives 0.
        /// </summary>
        private decimal GetValidStockupQty(decimal? stockupQty, decimal? distributedQty)
        {
            var row = stockupQty - distributedQty;
            return (row ?? 0) > decimal.Zero ? (row ?? 0) : decimal.Zero;
        }

        /// <summary>
        /// 根据客户分货
        /// </summary>
        /// <param name="detailGroupCustomer"></param>
        /// <returns></returns>
        private List<WaveOrderStockupDetail> DistributeByCustomer(List<WaveOrderStockupDetail> detailGroupCustomer)
        {
            // Total available quantity per SKU after CalcStockupInvs, which is what distribution
            // may hand out.
            var skuInv = skuInvs.ToDictionary(n => n.Key, n => new SkuInv()
            {
                SKU_ID = n.Key,
                AVAILABLE_QTY = n.Value.Sum(m => m.AVAILABLE_QTY).GetValueOrDefault()
            });
            // Throws when neither the template nor the owner names a distribution rule.
            var distriRuleId = GetDistributeRuleId(Owner);
            CheckDistributeRule(distriRuleId);
            return DistributeByRule(distriRuleId, skuInv, detailGroupCustomer);
        }

        /// <summary>
        /// 合计明细
        /// </summary>
        /// <param name="details">明细数据</param>
        private List<WaveOrderStockupDetail> MergeDetails(List<WaveOrderStockupDetail> details)
        {
            // Merges rows per customer and SKU by summing quantities into the first row of each
            // group, which is changed in place; the unit is cleared because merged rows may differ
            // in unit.
            return details.GroupBy(n => new { n.CUSTOMER_ID, n.SKU_ID }).Select(n =>
             {
                 var detail = n.First();
                 detail.ORIGINAL_QTY = n.Sum(m => m.ORIGINAL_QTY);
                 detail.DISTRIBUTE_QTY = n.Sum(m => m.DISTRIBUTE_QTY);
                 detail.DISTRIBUTED_QTY = n.Sum(m => m.DISTRIBUTED_QTY);
                 detail.UOM_ID = null;
                 return detail;
             }).ToList();
        }

        private string GetDistributeRuleId(SCM.WMS7.Model.Models.owner owner)
        {
            // The template's distribution rule takes priority; the owner's rule is the fallback.
            if (string.IsNullOrEmpty(this.service.Template.DISTRIBUTE_RULE_ID))
            {
                return owner.DISTRIBUTE_RULE_ID;
            }
            return this.service.Template.DISTRIBUTE_RULE_ID;
        }

        private void CheckDistributeRule(string distriRuleId)
        {
            if (string.IsNullOrEmpty(distriRuleId))
            {
                throw new BusinessException(C.R("ShippingWaveStockupModeStrategy_000006"));
            }
        }

        /// <summary>
        /// Runs the distribution rule for each SKU with inventory and writes the computed
        /// DISTRIBUTE_QTY back onto the detail rows. It returns only rows that received a positive
        /// quantity. When the rule includes the order pool, demand from non-wave orders is also
        /// reported on the rows.
        /// </summary>
        private List<WaveOrderStockupDetail> DistributeByRule(string distriRuleId, Dictionary<string, SkuInv> skuInvs,
            List<WaveOrderStockupDetail> detailGroupCustomer)
        {
            var result = new List<WaveOrderStockupDetail>();

            // Loads the rule; ruleService.Detail and ruleService.Strategy below depend on this
            // call.
            ruleService.RegisterRule(distriRuleId);

            List<SkuUsed> groupByOrderskuGroupBySku = null;

            var skuIds = skuInvs.Keys.ToList();
            if ("Y".Equals(ruleService.Detail.IS_CONTAINS_ORDERPOOL))
            {
                List<int> invalidStatus = new List<int>()
                     {
                         CommonStatus.Cancelled,
                     CommonStatus.Closed,
                     OrderStatus.Allocated,
                     OrderStatus.Picked,
                     OrderStatus.Shipped
                     };
                // Pool demand comes from open, non-manual order lines of the same owner and SKUs
                // that are not in a wave, grouped by customer and SKU; distributed quantity there
                // is allocated plus picked plus shipped.
                groupByOrderskuGroupBySku = repo.GetQueryableByQuery<v_shipping_detail_list>(
    n => n.OWNER_ID == Owner.OWNER_ID
    && skuIds.Contains(n.SKU_ID)
     && !invalidStatus.Contains(n.ORDER_STATUS_SC)
    && n.IS_WAVE == "N"
          && n.IS_MANUAL_STOCKUP == "N"
          && n.ORIGINAL_QTY > n.STOCKUP_QTY
         ).GroupBy(n => new { n.CUSTOMER_ID, n.SKU_ID }).Select(n => new SkuUsed
         {
             SKU_ID = n.Key.SKU_ID,
             ORIGINAL_QTY = n.Sum(m => m.ORIGINAL_QTY),
             STOCKUP_QTY =n.Sum(m => m.STOCKUP_QTY),
             DISTRIBUTED_QTY = n.Sum(m => m.ALLOCATED_QTY + m.PICKED_QTY + m.SHIPPED_QTY)
         }).ToList();
            }
            //先分空配
            foreach (var skuId in skuIds)
            {
                var details = detailGroupCustomer.FindAll(d => d.SKU_ID == skuId);

                if (skuInvs.ContainsKey(skuId))
                {
                    var inv = skuInvs[skuId];


                    // Wave demand of the SKU is the sum of ORIGINAL_QTY minus DISTRIBUTED_QTY;
                    // rows with a null in either field add nothing.
                    var orderQty = details.Sum(s => s.ORIGINAL_QTY - s.DISTRIBUTED_QTY);

                    if (groupByOrderskuGroupBySku != null && groupByOrderskuGroupBySku.Count > 0)
                    {
                        // Pool rows are grouped by customer and SKU; all rows of the SKU are summed.
                        var distrigroup = groupByOrderskuGroupBySku.FirstOrDefault(n => n.SKU_ID == skuId);
                        if (distrigroup != null)
                        {
                            // E.g. pool rows for the SKU with (stockup 8, distributed 3) and (5,
                            // 9) add 5 + 0 = 5 to the wave demand.
                            decimal distriVal = groupByOrderskuGroupBySku.Where(n => n.SKU_ID == skuId).Sum(n => GetValidStockupQty(n.STOCKUP_QTY, n.DISTRIBUTED_QTY));

                            orderQty += distriVal;

                            details.ForEach(s =>
                            {
                                s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty);
                            });
                        }
                        else
                        {
                            // When the pool has rows but none for this SKU, ORDERPOOL_QTY gets
                            // only the wave demand.
                            details.ForEach(s =>
                            {
                                s.ORDERPOOL_QTY = CommonMethod.GetDecPlus(s.ORDERPOOL_QTY, orderQty);
                            });
                        }
                    }

                    var availableQty = inv.AVAILABLE_QTY ?? 0;
                    // A SKU with no available quantity gets no result rows.
                    if (availableQty <= 0)
                    {
                        continue;
                    }

                    // Keyed by the detail row itself, so computed quantities can be written back
                    // to the matching row.
                    var stdtls = details.ToDictionary(n => n, n => new DistributeDetailQueryDTO
                    {
                        WAVE_ID = n.WAVE_ID,
                        ORDER_QTY = n.ORIGINAL_QTY??0,
                        DISTRIBUTED_QTY = n.DISTRIBUTED_QTY??0,
                        OWNER_ID = n.OWNER_ID,
                        SKU_OWNER_ID = n.SKU_OWNER_ID,
                        SKU_ID = n.SKU_ID,
                        ORDER_DATE = n.ORDER_DATE,
                        PACK_ID = n.PACK_ID,
                        UOM_ID = n.UOM_ID,
                        ORDER_PRIOR = n.ORDER_PRIOR,
                        SKU_NAME =n.SKU_NAME,
                        CUSTOMER_ID = n.CUSTOMER_ID,
                        CUSTOMER_NAME = n.CUSTOMER_NAME
                    });

                    // Over-distribution is allowed and units are not enforced for this
                    // calculation.
                    ruleService.Strategy.SetSupportExceedDistribute(true);
                    ruleService.SetDistributeByUom(false);
                    ruleService.CalcDistributeQty(CommonMethod.GetDecValue(availableQty), stdtls.Values.ToList(), "1");
                    //保存执行后的分货结果到WaveOrderStockupDetail
                    ruleService.Strategy.SaveDistributeTemporaryData(unitofWorkWrap);
                    foreach (var stdtl in stdtls)
                    {
                        stdtl.Key.DISTRIBUTE_QTY = stdtl.Value.DISTRIBUTE_QTY;
                    }

                    result.AddRange(details.Where(n => n.DISTRIBUTE_QTY > (decimal)0));
                }
            }

            return result;
        }


        /// <summary>
        /// Builds the extra WHERE and ORDER BY text for the manual-allocation inventory query, runs
        /// it and applies the template's location filter to the rows.
        /// </summary>
        private List<vinventory> GetVinventory(List<string> skuIds, string strategyFirst,
            List<rotation_rule_detail> rotationRuleList, string invWhere = "")
        {
            var dbContext = unitofWork.DataContext;
            var manualwhere = string.Empty;
            var rotationWhere = string.Empty;

            //库存可用量区域 sql匹配
            if (LocUsages.Count > 0)
            {
                List<string> locUsages = LocUsages;
                string locUsageIdStr = string.Empty;
                for (int i = 0; i < locUsages.Count; i++)
                {
                    locUsageIdStr += "'" + EscapeSqlValue(locUsages[i]) + "',";
                }
                if (!string.IsNullOrEmpty(locUsageIdStr))
                    manualwhere += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", locUsageIdStr.TrimEnd(','));
            }
            // Only lots with SKU_PROPERTY 'OK' and LOT_ATTR01 'Y' are eligible.
            manualwhere += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";
            manualwhere += " AND  LOT_ATTRIBUTE.LOT_ATTR01 = 'Y' ";
            manualwhere += invWhere;

            //组合排序规则
            if (rotationRuleList.Count > 0)
            {
                rotationWhere = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }
            // Default order: positions with the least free quantity first (inventory minus
            // allocated, picked, putaway, hold and takeup), then location distance, then logical
            // pick location.
            var allorderby = "  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC " ;
            if (!string.IsNullOrEmpty(rotationWhere))
            {
                // "Y" puts the default ordering ahead of the rotation rule ordering; otherwise
                // rotation decides first and the default breaks ties.
                if (strategyFirst == "Y")
                {
                    rotationWhere = string.Format(" ORDER BY {0},{1}", allorderby, rotationWhere);
                }
                else
                {
                    rotationWhere = string.Format(" ORDER BY {0},{1}", rotationWhere, allorderby);
                }
            }
            else
            {
                rotationWhere = string.Format(" ORDER BY {0} ", allorderby);
            }
            var sql = DBSql.GetManualAllocate(service.Order.OWNER_ID, skuIds,
                manualwhere + rotationWhere);
            var searchlist = CommonMethod.GetDataObjectList<vinventory>(dbContext, sql);
            //过滤出需要的备货的库存
            return Filters(searchlist);
        }

        /// <summary>
        /// Doubles backslashes and single quotes so a value stays inside its quoted SQL literal;
        /// null stays null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

        /// <summary>
        /// Returns true when all values are one shared value or all are null; false for an empty
        /// array, a mix of null and non-null, or two distinct values. E.g. ["A","A"] is true,
        /// ["A","B"] and [null,"A"] are false.
        /// </summary>
        private bool IsValidFilterValue(object[] filterValues)
        {
            if (filterValues == null || filterValues.Length == 0)
            {
                return false;
            }
            var firstNotNull = filterValues.FirstOrDefault(n => n != null);
            if (firstNotNull == null)
            {
                return true;
            }
            if (filterValues.Any(n => n == null))
            {
                return false; //同一个筛选字段部分为空部分不为空 默认是一个业务逻辑错误
            }
            int valueType = 0;
            if (firstNotNull is string)
            {
                valueType = filterValues.Select(n => Convert.ToString(n)).Distinct().Count();
            }
            else if (firstNotNull is decimal?)
            {
                valueType = filterValues.Select(n => (n as decimal?).Value).Distinct().Count();
            }
            else if (firstNotNull is decimal)
            {
                valueType = filterValues.Select(n => Convert.ToDecimal(n)).Distinct().Count();
            }
            else if (firstNotNull is DateTime?)
            {
                valueType = filterValues.Select(n => (n as DateTime?).Value).Distinct().Count();
            }
            else if (firstNotNull is DateTime)
            {
                valueType = filterValues.Select(n => Convert.ToDateTime(n)).Distinct().Count();
            }
            else
            {
                // Values of any other type are treated as one shared value.
                valueType = 1;
            }
            return valueType == 1;
        }

        /// <summary>
        /// 拼装库存匹配条件
        /// </summary>
        /// <returns></returns>
        private string RenInventoryWhere(string field, object val)
        {
            if (val == null)
            {
                return string.Empty;
            }
            string strval = null;
            if (val is DateTime || val is DateTime?)
            {
                strval = Convert.ToDateTime(val).ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                strval = val.ToString();
            }

            var invWhere = RenRepSearchWhere<inv_lot_loc_lpn_case>(field, strval.ToString());

            invWhere += RenRepSearchWhere<lot_attribute>(field, strval, invWhere);

            return invWhere;

        }

        /// <summary>
        /// Builds " AND TABLE.FIELD IN (...)" from a comma-separated value, with the table name
        /// taken from the type name in upper case. E.g. field F on inv_lot_loc_lpn_case with "A,B"
        /// gives " AND INV_LOT_LOC_LPN_CASE.F IN ('A','B')". It returns empty if the type has no
        /// such property or upserchwhere already holds ".F IN".
        /// </summary>
        private string RenRepSearchWhere<T>(string field, string values, string upserchwhere = "")
        {
            if (string.IsNullOrEmpty(field) || values == null || string.IsNullOrWhiteSpace(values.ToString()))
                return "";
            string whereSql = string.Empty;
            //获取实体的属性
            PropertyInfo info = typeof(T).GetProperty(field);
            if (info == null || upserchwhere.Contains(string.Format(".{0} IN", info.Name)))
                return "";
            string tableName = typeof(T).Name.ToUpper();
            string[] arrStr = values.ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            whereSql += string.Format(" AND {0}.{1} IN ('{2}')", tableName, info.Name, string.Join("','", arrStr.Select(s => EscapeSqlValue(s))));
            return whereSql;
        }

        #region 过滤出备货出来的库存记录
        /// <summary>
        /// Turns the template's location filter rows into a rule set, ordered by LINE_ID, and runs
        /// the resulting dynamic LINQ condition over locations. No filter rows give null, meaning
        /// no filtering. Rows that match nothing give an empty list, which filters out all
        /// inventory.
        /// </summary>
        private List<string> GenerateLocFilters()
        {
            List<wave_template_location_filter> filters = this.repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == Template.WAVE_TEMPLATE_ID);
            if (filters.Count > 0)
            {
                var rules = filters.Select(s => new RuleSetValue
                {
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.WAVE_FILTER_FIELD,
                    Group = s.WAVE_GROUP,
                    Logic = s.WAVE_LOGIC,
                    Op = s.OPERATOR,
                    Val = s.WAVE_FILTER_VALUE
                }).ToList();
                var rsToString = QtRuleSet.BuildSqlWhereByRule(rules).ToString();

                var results = unitofWork.DataContext.locations.Where(rsToString)
                    .Select(n => n.LOC).ToList();
                return results;
            }
            return null;
        }

        /// <summary>
        /// Keeps only inventory whose location is in the filter list, when a filter exists.
        /// </summary>
        public IQueryable<vinventory> Filters(IQueryable<vinventory> search)
        {
            if (IsFilterLoc)
            {
                return search.Where(n => FilterLocIds.Contains(n.LOC));
            }
            return search;
        }

        public List<vinventory> Filters(List<vinventory> search)
        {
            if (IsFilterLoc)
            {
                return search.Where(n => FilterLocIds.Contains(n.LOC)).ToList();
            }
            return search;
        }
        #endregion

        /// <summary>
        /// Applies the new stock-up rows to their orders through the order stock-up processor,
        /// which is set to ignore status and not to commit. Stockup commits the result afterwards
        /// inside its transaction.
        /// </summary>
        private void UpdateShippOrderStatus(List<shipping_stockup_detail> stockupDetails)
        {

            // Change tracking must be on for the processor's entity changes to be detected; the
            // unit of work is reset when it is switched on.
            if (!unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
            {
                unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                unitofWork.Reset();
            }
            var orderEntities = new List<shipping_order>();
            var processEntities = new List<shipping_process>();
            var processListEntities = new List<shipping_process_list>();
            var detailEntities = new List<shipping_order_detail>();
            // Loads orders, processes, process lists and details for every wave order in one pass;
            // each order's slice is handed out below.
            relatedData.Fill(service.AllOrderIds, orderEntities, processEntities, processListEntities, detailEntities);

            //关系数据
            process.SetRelatedData(relatedData);

            //设置特殊属性，以下为可选
            process.SetIsProcessIgnoreStatus(true);
            process.SetIsAutoCommit(false);

            //批处理
            process.BatchOperations();

            // Each order is registered with its own entities and its stock-up rows and processed
            // once; Operations runs after the loop.
            foreach (var stockup in stockupDetails.GroupBy(n=>n.SHIPPING_ORDER_ID))
            {
                var orderId = stockup.Key;

                relatedData.Register(orderId);
                relatedData.SetData(orderEntities.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId),
                    processEntities.FirstOrDefault(n => n.ORDER_ID == orderId),
                    processListEntities.Where(n => n.ORDER_ID == orderId).ToList(),
                    detailEntities.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList()
                    );
                process.SetProcessData(stockup.ToList());
                process.Exceute(stockup.Key);
            }

            process.Operations();
        }

        /// <summary>
        /// Stores the options and returns this instance so calls can be chained.
        /// </summary>
        public IShippingWaveStockupModeStrategy SetOptions(WaveStockupOptions options)
        {
            this.options = options;
            return this;
        }
        public Dictionary<string, decimal> LineIdMap { get => lineIdMap; protected set => lineIdMap = value; }
    }
}
