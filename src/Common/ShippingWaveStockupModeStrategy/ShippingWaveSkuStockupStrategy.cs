/*
 * Builds stock-up lines for a shipping wave by SKU, reserving free stock for every open order line
 * of the wave rather than distributing it per customer. Stockup drives the run, and
 * SetShippingWaveService must be called first because nearly every member reads the order,
 * template, rules and order ids from that service. The run loads the allocate rule, groups the
 * wave's open order lines by SKU, and queries candidate inventory with location-usage, lot and
 * rotation ordering. It then nets that inventory against open stock-ups and replenishments, and
 * hands each SKU to processors from ShippingWaveStockupProcessorBuilder. Fields set by earlier
 * steps (skuOrderDetails, allSkuIds, skuInvs, lineIdMap) are read by later ones, so the step order
 * matters. Results are inserted and, in one transaction, order and wave statuses are updated.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Text;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Sys;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.ShippingWaveStockupProcessor;
using SCM.WMS7.Service.Outbound;
using RuleSetValue = Quantum.FrameWorkCore.WebUI.RuleSetValue;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    /// <summary>
    /// 通过Sku备货策略算法
    /// </summary>
    public partial class ShippingWaveSkuStockupStrategy : ShippingWaveStockupModeStrategyBase, IShippingWaveStockupModeStrategy
    {
        private IWmsWorkContext unity;
        private ShippingWaveService service;
        private WaveStockupService stockupService;
        private CacheOwnerInfo ownerInfo;
        private CacheLocationData locInfo;
        private CrudRepositoryBase repo;
        private ShippingOrderRelatedData relatedData;
        private Processor.OrderProcessor.StockupProcessor process;
        private Processor.StockupProcessor detailProcess;

        private UnitOfWork<Model.Models.scmwmsContext> unitofWork;
        private UnitOfWorkWrap<Model.Models.scmwmsContext> unitofWorkWrap;

        /// <summary>
        /// Flattened from skuOrderDetails in Stockup; GetSkuInvs reads it to find the single value
        /// each inventory filter field has across the wave's order lines.
        /// </summary>
        private List<v_shipping_detail_list> allOrderDetails;
        /// <summary>
        /// The keys of skuOrderDetails; they limit the inventory, open stock-up and replenishment
        /// queries to the wave's SKUs.
        /// </summary>
        private List<string> allSkuIds;
        /// <summary>
        /// Filled by SetOrderLineMap before GenerateStockupDetails and handed to the processor
        /// builder for every SKU.
        /// </summary>
        private Dictionary<string, decimal> lineIdMap;
        /// <summary>
        /// Set by GetWaveOrderStockupDetails: SKU_ID to the wave's open order lines for that SKU.
        /// </summary>
        protected Dictionary<string, List<v_shipping_detail_list>> skuOrderDetails;
        /// <summary>
        /// Candidate inventory per SKU; CalcStockupInvs edits these lists in place and drops SKUs
        /// left without stock.
        /// </summary>
        private Dictionary<string, List<vinventory>> skuInvs;
        /// <summary>
        /// Open stock-up lines per SKU (status 10 or 20 with STOCKUP_QTY - PICKED_QTY above zero),
        /// loaded in CalcStockupInvs.
        /// </summary>
        private Dictionary<string, List<shipping_stockup_detail>> stockupeds;
        private List<string> locUsages;
        /// <summary>
        /// Cached result of GenerateLocFilters; null means the template has no location filter
        /// rows.
        /// </summary>
        private List<string> filterLocIds;
        /// <summary>
        /// Set before the first query so GenerateLocFilters runs at most once per instance, even
        /// when its result is null; Reset does not clear it.
        /// </summary>
        private bool isGenerateLocFilter;
        /// <summary>
        /// Recreated by Reset; GenerateStockupDetails adds one entry per SKU that could not be
        /// stocked up.
        /// </summary>
        private List<SyncResult> orderDetailFails;
        /// <summary>
        /// Set through SetOptions; when null, GenerateStockupDetails does not require a SKU to be
        /// stocked up in full.
        /// </summary>
        private WaveStockupOptions options;
        /// <summary>
        /// Rows made in CalcStockupInvs for replenishment targets that have no inventory row yet;
        /// passed to every processor builder.
        /// </summary>
        private List<vinventory> uncompletedRepenishmentInvs;

        protected string WaveId
        {
            // Reads service.Order, so it throws until SetShippingWaveService has supplied a
            // service.
            get
            {
                return service.Order.WAVE_ID;
            }
        }

        protected wave_template Template
        {
            get
            {
                return service.Template;
            }
        }

        public List<SyncResult> FailResults
        {
            get
            {
                return orderDetailFails;
            }
        }

        private owner Owner
        {
            // Looked up in the owner cache on every access, with false as the second argument.
            get
            {
                return ownerInfo.GetOwner(service.Order.OWNER_ID, false);
            }
        }

        private bool IsFilterLoc
        {
            // True whenever GenerateLocFilters returned a list, even an empty one, so a template
            // whose filters match no location leaves no inventory at all.
            get
            {
                return FilterLocIds != null;
            }
        }

        public List<string> FilterLocIds
        {
            get
            {
                // The flag, not a null check, guards the query, because a null result is a valid
                // "no filter" answer and must not trigger a new query.
                if (!isGenerateLocFilter)
                {
                    isGenerateLocFilter = true;
                    filterLocIds = GenerateLocFilters();
                }
                return filterLocIds;
            }
        }

        public List<string> LocUsages
        {
            get
            {
                // Lazily split from the comma-separated WAVE_STOCKUP_SCOPE: "StorageLoc,PickLoc"
                // gives two usages, a blank scope gives an empty list, and with no template it
                // stays null. Reset clears it so each run re-reads the template.
                if (locUsages == null && this.Template != null)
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
        /// Leaves every dependency field null.
        /// </summary>
        public ShippingWaveSkuStockupStrategy()
        {
        }

        /// <summary>
        /// Resolves every collaborator from the container once; the base class receives the order
        /// interception manager and the outbound process data provider.
        /// </summary>
        public ShippingWaveSkuStockupStrategy(IWmsWorkContext unity) : base(unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.IOrderInterceptionManager>(), unity.Resolve<SCM.WMS7.Service.Common.OrderInterception.Provide.IOutboundProcessDataProvide>())
        {
            this.unity = unity;
            stockupService = unity.Resolve<IWaveStockupService>() as WaveStockupService;
            ownerInfo = unity.Resolve<CacheOwnerInfo>();
            locInfo = unity.Resolve<CacheLocationData>();
            repo = unity.Resolve<CrudRepositoryBase>();
            relatedData = unity.Resolve<ShippingOrderRelatedData>();
            process = unity.Resolve<Processor.OrderProcessor.StockupProcessor>();
            detailProcess = unity.Resolve<Processor.StockupProcessor>();
            unitofWork = unity.Resolve<UnitOfWork<Model.Models.scmwmsContext>>();
            unitofWorkWrap = unity.Resolve<UnitOfWorkWrap<Model.Models.scmwmsContext>>();
        }

        public List<ReplenishmentPreViewRequestDTO> ExceedStockupDetails { get; set; }


        public void SetShippingWaveService(ShippingWaveService service)
        {
            // Must precede Stockup: the service provides the order, template, stock-up rule
            // filters and order ids used throughout.
            this.service = service;
        }

        /// <summary>
        /// Clears per-run state so one instance can run Stockup again; the location filter, options
        /// and service are kept.
        /// </summary>
        private void Reset()
        {

            allSkuIds = null;
            allOrderDetails = null;
            locUsages = null;
            uncompletedRepenishmentInvs = null;
            ExceedStockupDetails = new List<ReplenishmentPreViewRequestDTO>();
            orderDetailFails = new List<SyncResult>();
        }



        /// <summary>
        /// 是否提交
        /// </summary>
        protected virtual bool IsCommit
        {
            get
            {
                // When a subclass returns false, Stockup stops after setting NewStockups, so
                // nothing is inserted and no status changes.
                return true;
            }
        }

        protected virtual bool IsForceSettingAllocatedRule
        {
            get
            {
                // When false, CheckHasAllocateRule accepts a template without an allocate rule;
                // the unfiltered inventory query then falls back to "N" for strategy-first.
                return true;
            }
        }

        public List<shipping_stockup_detail> NewStockups
        {
            // Set by Stockup after lines are generated, also when IsCommit is false.
            get;
            private set;
        }

        /// <summary>
        /// key:SHIPPING_ORDER_ID|LINE_ID value: STOCKUP_DETAIL_ID
        /// </summary>
        public Dictionary<string, decimal> LineIdMap
        {
            get
            {
                return lineIdMap;
            }
            // Protected so subclasses overriding SetOrderLineMap can supply their own map.
            protected set
            {
                lineIdMap = value;
            }
        }

        private void LogInv(string tips, Dictionary<string, List<vinventory>> invs)
        {
            // Null or empty input logs nothing; otherwise one line per inventory row shows its key
            // fields with the SKU id.
            if (invs == null || !invs.Any())
            {
                return;
            }
            foreach (var i in invs)
            {
                if (i.Value != null && i.Value.Any())
                {
                    foreach (var j in i.Value)
                    {
                        LogEx.LogInfo(C.R(string.Format("{0}:SkuId:{1}:Invs:LOT = '{2}' AND LOC = '{3}' AND LPN_ID = '{4}' AND CASE_ID = '{5}' AND PRODUCE_DATE = '{6}' AND RECEIPT_DATE = '{7}' AND EXPIRE_DATE = '{8}' ", tips, i.Key, j?.LOT, j?.LOC, j?.LPN_ID, j?.CASE_ID, j?.PRODUCE_DATE, j?.RECEIPT_DATE, j?.EXPIRE_DATE)));
                    }
                }
            }
        }

        /// <summary>
        /// 计算备货出来库存可用
        /// </summary>
        /// <param name="skuInvs"></param>
        /// <returns></returns>
        protected virtual Dictionary<string, List<vinventory>> CalcStockupInvs(Dictionary<string, List<vinventory>> skuInvs)
        {
            // Starts empty on each call; only rows made for replenishment targets without
            // inventory are added.
            uncompletedRepenishmentInvs = new List<vinventory>();
            var ownerId = service.Order.OWNER_ID;
            // The key that matches inventory to stock-ups and replenishments is the rule's track
            // fields plus LOC, LPN_ID and CASE_ID; Distinct removes these three if the rule
            // already tracks them.
            var inventorySearchFields = service.StockupRuleTrackFilters.Select(m => m.FIELD_ID).ToList();
            inventorySearchFields.Add("LOC");
            inventorySearchFields.Add("LPN_ID");
            inventorySearchFields.Add("CASE_ID");
            var uniqueKeys = inventorySearchFields.Distinct().ToArray();

            // Stock already promised to unpicked stock-ups of the owner's wave SKUs, grouped by
            // SKU so each SKU's inventory meets only its own lines.
            stockupeds = this.repo.GetByQuery<shipping_stockup_detail>(q => q.OWNER_ID == ownerId
            && this.allSkuIds.Contains(q.SKU_ID) && new[] { 10, 20 }.Contains(q.STOCKUP_STATUS_SC)
            && (q.STOCKUP_QTY - q.PICKED_QTY) > 0).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());


            foreach (var item in stockupeds)
            {
                foreach (var itemdeltail in item.Value)
                {
                    // Blank LPN and case ids are replaced by DataNull.TheNull before keys are
                    // built, so every blank yields the same marker in the key.
                    if (string.IsNullOrEmpty(itemdeltail.LPN_ID))
                    {

                        itemdeltail.LPN_ID = DataNull.TheNull;
                    }

                    if (string.IsNullOrEmpty(itemdeltail.CASE_ID))
                    {

                        itemdeltail.CASE_ID = DataNull.TheNull;
                    }
                }
            }


            // The three indexes always exist, because the fields were added above and Distinct
            // keeps one of each.
            int locIndex = Array.IndexOf(uniqueKeys, "LOC");
            int lpnIndex = Array.IndexOf(uniqueKeys, "LPN_ID");
            int caseIndex = Array.IndexOf(uniqueKeys, "CASE_ID");
            // Replenishment rows hold FROM_ and TO_ fields, so two parallel key lists are made.
            // With keys [LOT, LOC, LPN_ID, CASE_ID], the from-key reads [LOT, FROM_LOC,
            // FROM_LPN_ID, FROM_CASE_ID] and the to-key [LOT, TO_LOC, FROM_LPN_ID, FROM_CASE_ID];
            // the to-key keeps the source LPN and case.
            string[] fromLocUniqueKeys = new string[uniqueKeys.Length];
            string[] toLocUniqueKeys = new string[uniqueKeys.Length];
            uniqueKeys.CopyTo(fromLocUniqueKeys, 0);
            uniqueKeys.CopyTo(toLocUniqueKeys, 0);
            fromLocUniqueKeys[locIndex] = "FROM_LOC";
            fromLocUniqueKeys[lpnIndex] = "FROM_LPN_ID";
            fromLocUniqueKeys[caseIndex] = "FROM_CASE_ID";
            toLocUniqueKeys[locIndex] = "TO_LOC";
            toLocUniqueKeys[lpnIndex] = "FROM_LPN_ID";
            toLocUniqueKeys[caseIndex] = "FROM_CASE_ID";
            // Active replenishments are those in New, Get or Assign, compared by enum name against
            // REPLENISHMENT_STATUS_SC.
            var replenishmentStatus = new ReplenishmentStatus[] { ReplenishmentStatus.New, ReplenishmentStatus.Get, ReplenishmentStatus.Assign }.Select(n => n.ToString()).ToArray();
            var reps = repo.GetByQuery<replenishment>(n => replenishmentStatus.Contains(n.REPLENISHMENT_STATUS_SC) && n.OWNER_ID == ownerId && allSkuIds.Contains(n.SKU_ID), true).GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());

            foreach (var item in reps)
            {
                foreach (var itemdeltail in item.Value)
                {
                    if (string.IsNullOrEmpty(itemdeltail.FROM_LPN_ID))
                    {

                        itemdeltail.FROM_LPN_ID = DataNull.TheNull;
                    }

                    if (string.IsNullOrEmpty(itemdeltail.FROM_CASE_ID))
                    {

                        itemdeltail.FROM_CASE_ID = DataNull.TheNull;
                    }
                }
            }

            var removeSkuIds = new List<string>();
            foreach (var n in skuInvs)
            {
                var key = n.Key;
                var invs = n.Value;

                // Rows with the same key are merged into one mapped copy whose quantities are
                // sums, so the netting below works on one row per key.
                var SKUInvs = invs.GroupBy(n => CommonMethod.GenerateUniqueKey(n, uniqueKeys)).Select(n =>
                {
                    var one = n.First();
                    var one1 = WmsAutoMapper.Mapper.Map<vinventory, vinventory>(one);
                    one1.AVAILABLE_QTY = n.Sum(m => m.AVAILABLE_QTY);
                    one1.INV_QTY = n.Sum(m => m.INV_QTY);
                    one1.ALLOCATED_QTY = n.Sum(m => m.ALLOCATED_QTY);
                    one1.PICKED_QTY = n.Sum(m => m.PICKED_QTY);
                    one1.HOLD_QTY = n.Sum(m => m.HOLD_QTY);
                    return new { Key = n.Key, Inv = one1 };

                }).ToList();
                // Stays null when the SKU has no open stock-ups, which the checks below treat as
                // nothing to subtract.
                Dictionary<string, shipping_stockup_detail[]> stockupByLines = null;
                if (stockupeds.ContainsKey(key))
                {
                    stockupByLines = stockupeds[key].GroupBy(n => CommonMethod.GenerateUniqueKey(n, uniqueKeys)).ToDictionary(n => n.Key, n => n.ToArray());
                }
                Dictionary<string, replenishment[]> replenishmentByLines, replenishmentByLinesForToLocKey;
                if (reps.ContainsKey(key))
                {
                    // Replenishments keyed by where they leave from; these consume inventory at
                    // the matching key.
                    replenishmentByLines = reps[key].GroupBy(n => CommonMethod.GenerateUniqueKey(n, fromLocUniqueKeys)).ToDictionary(n => n.Key, n => n.ToArray());
                }
                else
                {
                    replenishmentByLines = null;
                }
                if (reps.ContainsKey(key))
                {
                    // The same replenishments keyed by where they arrive; these add stock at the
                    // target location.
                    replenishmentByLinesForToLocKey = reps[key].GroupBy(n => CommonMethod.GenerateUniqueKey(n, toLocUniqueKeys)).ToDictionary(n => n.Key, n => n.ToArray());
                }
                else
                {
                    replenishmentByLinesForToLocKey = null;
                }
                var newInvs = new List<vinventory>();
                var replenishmentLocKeys = new List<string>();
                // For each merged row three amounts are found: stock-up still unpicked at the key,
                // replenishment leaving it, and replenishment arriving at it.
                foreach (var i in SKUInvs)
                {
                    var m = i.Inv;

                    var needStockupQty = 0m;
                    var needRepQty = 0m;
                    var needRepQty1 = 0m;

                    if (stockupByLines != null && stockupByLines.ContainsKey(i.Key))
                    {
                        needStockupQty = stockupByLines[i.Key].Sum(n => n.STOCKUP_QTY - n.PICKED_QTY) ?? 0;
                    }
                    if (replenishmentByLines != null && replenishmentByLines.ContainsKey(i.Key))
                    {
                        needRepQty = replenishmentByLines[i.Key].Sum(n => n.REP_QTY) ?? 0;
                    }

                    if (replenishmentByLinesForToLocKey != null && replenishmentByLinesForToLocKey.ContainsKey(i.Key))
                    {
                        needRepQty1 = replenishmentByLinesForToLocKey[i.Key].Sum(n => n.REP_QTY) ?? 0;
                        // Remembers target keys that matched an existing row, so only the rest get
                        // new rows further down.
                        replenishmentLocKeys.Add(i.Key);
                    }

                    // Open stock-up is reserved first. Available 10 with need 4 gives ALLOCATED
                    // +4, AVAILABLE 6 and need 0; available 3 gives ALLOCATED +3, AVAILABLE 0 and
                    // need 1, which the arrival check below still counts.
                    if (needStockupQty > 0)
                    {
                        if ((m.AVAILABLE_QTY ?? 0) >= needStockupQty)
                        {
                            m.ALLOCATED_QTY += needStockupQty;
                            m.AVAILABLE_QTY = (m.AVAILABLE_QTY ?? 0) - needStockupQty;
                            needStockupQty = 0;
                        }
                        else
                        {
                            m.ALLOCATED_QTY += m.AVAILABLE_QTY ?? 0;
                            needStockupQty -= m.AVAILABLE_QTY ?? 0;
                            m.AVAILABLE_QTY = 0;
                        }
                    }

                    // Outgoing replenishment is reserved from what is left, capped at zero
                    // available; any excess is not carried forward.
                    if (needRepQty > 0)
                    {
                        if ((m.AVAILABLE_QTY ?? 0) >= needRepQty)
                        {
                            m.ALLOCATED_QTY += needRepQty;
                            m.AVAILABLE_QTY = (m.AVAILABLE_QTY ?? 0) - needRepQty;
                        }
                        else
                        {
                            m.ALLOCATED_QTY += m.AVAILABLE_QTY ?? 0;
                            m.AVAILABLE_QTY = 0;
                        }
                    }

                    // Inbound replenishment to this location is added only when it exceeds what is
                    // left available plus the part of the open stockup that could not be covered.
                    // Example: AVAILABLE_QTY 0, needStockupQty still 4, needRepQty1 10: 10 > 4, so
                    // INV_QTY grows by 10 and AVAILABLE_QTY by 6 (the uncovered stockup is kept back).
                    if (needRepQty1 > (m.AVAILABLE_QTY + needStockupQty))
                    {
                        m.INV_QTY += needRepQty1;

                        m.AVAILABLE_QTY = (m.AVAILABLE_QTY ?? 0) + needRepQty1 - needStockupQty;
                    }
                }

                // Differing counts mean some arrival keys matched no inventory row; those get new
                // rows built from the replenishment itself.
                if (replenishmentByLinesForToLocKey != null && replenishmentLocKeys.Count != replenishmentByLinesForToLocKey.Count)
                {
                    foreach (var reps1 in replenishmentByLinesForToLocKey)
                    {
                        if (!replenishmentLocKeys.Contains(reps1.Key))
                        {
                            var rep = reps1.Value.First();
                            var needRepQty1 = reps1.Value.Sum(n => n.REP_QTY) ?? 0;
                            var needStockupQty = 0m;
                            if (stockupByLines != null && stockupByLines.ContainsKey(reps1.Key))
                            {
                                needStockupQty = stockupByLines[reps1.Key].Sum(n => n.STOCKUP_QTY - n.PICKED_QTY ?? 0);
                            }
                            // Only the surplus over open stock-up at that key becomes stock:
                            // replenishment 10 with stock-up 4 gives a row with INV_QTY and
                            // AVAILABLE_QTY 6; 4 against 4 gives no row.
                            if (needRepQty1 > needStockupQty)
                            {
                                // Mapped from the first replenishment of the group, then placed at
                                // TO_LOC with the source LPN and case ids so its key equals the
                                // arrival key.
                                var newInv = WmsAutoMapper.Mapper.Map<replenishment, vinventory>(rep);
                                newInv.LPN_ID = rep.FROM_LPN_ID;
                                newInv.CASE_ID = rep.FROM_CASE_ID;
                                newInv.LOC = rep.TO_LOC;
                                newInv.INV_QTY = needRepQty1 - needStockupQty;
                                newInv.AVAILABLE_QTY = needRepQty1 - needStockupQty;
                                newInvs.Add(newInv);
                            }
                        }
                    }
                }

                //覆盖可以回冲备货的库存
                n.Value.Clear();
                // The same list object held in skuInvs is refilled, so callers see the change: new
                // replenishment rows first, then merged rows that still have available quantity.
                n.Value.AddRange(newInvs);
                n.Value.AddRange(SKUInvs.Select(n => n.Inv).Where(n => (n.AVAILABLE_QTY ?? 0) > 0));

                // The new rows are also kept apart so processors can tell stock that has not
                // arrived yet from stock on hand.
                uncompletedRepenishmentInvs.AddRange(newInvs);

                // Empty SKUs are only recorded here and removed after the loop, because removing
                // keys from a dictionary while enumerating it throws.
                if (n.Value.Count == 0)
                {
                    removeSkuIds.Add(key);
                }
            }
            //移除重新计算后没有可用库存的SKU
            if (removeSkuIds.Count > 0)
            {
                foreach (var id in removeSkuIds)
                {
                    skuInvs.Remove(id);
                }
            }
            return skuInvs;
        }


        /// <summary>
        /// 获取分配规则
        /// </summary>
        /// <returns></returns>
        protected virtual allocate_rule_detail GetAllocateRule()
        {
            // Returns the first detail of the template's allocate rule, or null when the template
            // names no rule or the rule has no details.
            var allocateRuleId = service.Template.ALLOCATED_RULE_ID;
            if (!string.IsNullOrEmpty(allocateRuleId))
            {
                return repo.GetByQuery<allocate_rule_detail>(n => n.ALLOCATE_RULE_ID == allocateRuleId, true).FirstOrDefault();
            }
            return null;
        }

        /// <summary>
        /// 获取轮循规则
        /// </summary>
        /// <returns></returns>
        private List<rotation_rule_detail> GetRotationRule()
        {
            // An empty list means no rotation rule, and GetVinventory then orders by its default
            // sort alone.
            var rotationRuleId = service.Template.ROTATION_RULE;
            if (!string.IsNullOrEmpty(rotationRuleId))
            {
                return repo.GetByQuery<rotation_rule_detail>(n => n.ROTATION_RULE_ID == rotationRuleId, true);
            }
            return new List<rotation_rule_detail>();
        }

        private void CheckHasInvs(Dictionary<string, List<vinventory>> skuInvs)
        {
            // Called twice by Stockup: after the query and again after CalcStockupInvs, which can
            // net every SKU down to nothing.
            if (skuInvs.Count == 0)
            {
                throw new BusinessException(C.R("没有可备货库存"));
            }
        }

        private void CheckHasAllocateRule(allocate_rule_detail ruleDetail)
        {
            // The rule id is checked before the detail, so a missing id and a rule without details
            // give different messages.
            if (!IsForceSettingAllocatedRule)
            {
                return;
            }
            if (string.IsNullOrEmpty(service.Template.ALLOCATED_RULE_ID))
            {
                throw new BusinessException(string.Format(C.R("波次模板[{0}]没有设置分配规则"), service.Template.WAVE_TEMPLATE_ID));
            }
            if (ruleDetail == null)
            {
                throw new BusinessException(string.Format(C.R("分配规则[{0}]没有分配规则明细"), service.Template.ALLOCATED_RULE_ID));
            }
        }

        private void CheckStockupDetails(List<WaveOrderStockupDetail> orderDetails)
        {
            // Null and an empty list both mean the wave has no open lines to stock up.
            if (orderDetails == null || orderDetails.Count == 0)
            {
                throw new BusinessException(C.R("没有可备货订单明细"));
            }
        }

        protected virtual Dictionary<string, List<vinventory>> GetSkuInvs(allocate_rule_detail allocatedRuleDetail)
        {
            var allocateRuleId = service.Template.ALLOCATED_RULE_ID;
            LogEx.LogInfo(C.R("波次备货allocateRuleId:" + allocateRuleId));
            List<vinventory> invs = new List<vinventory>();
            var rotationRuleList = GetRotationRule();
            // With inventory filters on the rule, each filter field must hold one value across all
            // wave order lines, and that value becomes an extra SQL condition. LOT values
            // "L1","L1" add a condition on L1; "L1","L2" throw with both values listed.
            if (service.StockupRuleHasInvFilter)
            {
                var filters = service.StockupRuleInvFilters;
                var invWhere = new StringBuilder();
                var strategyFirst = allocatedRuleDetail.IS_ALLOCATE_STRATEGY_FIRST ?? "N";
                foreach (var f in filters)
                {
                    // The filter field is read from the order line view, so a field missing there
                    // throws before any query runs.
                    var prop = typeof(v_shipping_detail_list).GetPropertyInfoFromCache(f.FIELD_ID);
                    if (prop == null)
                    {
                        throw new BusinessException(string.Format("库存筛选条件[{0}]在订单明细中不存在", f.FIELD_ID));
                    }
                    // If every line holds null, IsValidFilterValue passes and RenInventoryWhere
                    // adds nothing, so that filter is skipped.
                    var vals = allOrderDetails.Select(n => prop.GetValue(n)).ToArray();
                    if (IsValidFilterValue(vals))
                    {
                        invWhere.Append(RenInventoryWhere(f.FIELD_ID, vals.First()));
                    }
                    else
                    {
                        throw new BusinessException(string.Format("库存筛选条件[{0}]在订单明细中存在多个值{1}", f.FIELD_ID, string.Join(",", vals.Distinct())));
                    }
                }

                invs = GetVinventory(allSkuIds, strategyFirst, rotationRuleList, invWhere.ToString());
            }
            else
            {
                invs = GetVinventory(allSkuIds, allocatedRuleDetail?.IS_ALLOCATE_STRATEGY_FIRST ?? "N", rotationRuleList);
            }
            // Grouped by SKU; SKUs without rows have no key, which GenerateStockupDetails reports
            // as a failure.
            return invs.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
        }

        private void Commit()
        {
            // Pending work held by the wrapper is handed to the unit of work first, then the unit
            // of work commits with true.
            unitofWorkWrap.OnlyCommitToUnitOfWork();
            unitofWork.Commit(true);

        }

        private void CacheSkuInfo(List<string> skuIds)
        {
            // SKU data is cached under SKU_OWNER_ID when the owner has one, otherwise under the
            // owner's own id.
            ownerInfo.CacheOutboundSkuInfoWithReps(string.IsNullOrWhiteSpace(Owner.SKU_OWNER_ID) ? Owner.OWNER_ID : Owner.SKU_OWNER_ID, skuIds.ToArray());
        }

        private void CacheLocInfo(List<string> locIds)
        {
            locInfo.RegisterIds(locIds);
        }



        /// <summary>
        /// 生成备货列表
        /// </summary>
        /// <param name="waveOrderStockupDetails"></param>
        public List<shipping_stockup_detail> GenerateStockupDetails(List<WaveOrderStockupDetail> waveOrderStockupDetails)
        {
            var stockups = new List<shipping_stockup_detail>();
            // Reset here as well, so the exceed records describe only this call.
            ExceedStockupDetails = new List<ReplenishmentPreViewRequestDTO>();
            // One list shared by every SKU and processor in this call, passed to each Build.
            var usedInfos = new List<StockupUsedInfo>();
            // Processor filters are the rule's track fields plus LPN_ID.
            var filters = service.StockupRuleTrackFilters.Select(n => n.FIELD_ID).ToList();
            filters.Add("LPN_ID");
            foreach (var waveOrderStockupDetail in waveOrderStockupDetails)
            {
                List<shipping_stockup_detail> stockupDetails = new List<shipping_stockup_detail>();

                var skuId = waveOrderStockupDetail.SKU_ID;
                List<vinventory> invs = null;
                if (skuInvs.ContainsKey(skuId))
                {
                    invs = skuInvs[skuId];
                }
                // A SKU without candidate inventory gets a failure with IS_OK "N" and no lines.
                if (invs == null || invs.Count < 1)
                {
                    //没有符合条件的库存,不备货
                    orderDetailFails.Add(new SyncResult
                    {
                        IS_OK = "N",
                        DATA_ID = skuId,
                        ERROR_MSG = C.R("SKU_ID") + skuId + "没有满足条件的库存"
                    });
                    continue;
                }
                //跟踪切割明细处理
                if (skuOrderDetails.ContainsKey(skuId))
                {
                    var orderDetails = skuOrderDetails[skuId];
                    var locIds = invs.Select(n => n.LOC).Distinct().ToList();
                    // Only locations with usage StorageLoc are passed to the builder.
                    var locations = locInfo.Getlocationlist(locIds).Where(n => n.LOC_USAGE_SC == "StorageLoc").ToList();
                    // stockupDetails is the list the processors fill for this SKU; it joins the
                    // result only after every check below passes.
                    var processors = ShippingWaveStockupProcessorBuilder.Build(repo, Template, filters, lineIdMap, ownerInfo, stockupDetails, Owner.SKU_OWNER_ID,
                        new List<replenishment>(),
                        mapper: null,
                        locations: locations, isGenerateStocupId: true, isGenerateId: true,
                        uncompletedRepenishmentInvs: uncompletedRepenishmentInvs,
                        stockupRuleType: null,
                        stockupRule: service.StockupRule);
                    //更加SKU备货
                    var sameSkuStockups = new Dictionary<string, List<shipping_stockup_detail>>();
                    // All processors get the same dictionary before any Build runs, so lines made
                    // for the SKU are visible to each of them.
                    foreach (var processor in processors)
                    {
                        processor.InitSameSku(sameSkuStockups);
                    }

                    // An exception from any processor records its message and skips the SKU; lines
                    // already in stockupDetails are dropped with it.
                    try
                    {
                        foreach (var processor in processors)
                        {
                            processor.Build(waveOrderStockupDetail, orderDetails, invs, usedInfos);
                        }
                    }
                    catch (Exception ex)
                    {
                        //添加失败记录
                        orderDetailFails.Add(new SyncResult
                        {
                            DATA_ID = skuId,
                            ERROR_MSG = ex.Message
                        });
                        continue;
                    }

                    //全部备货不能存在备货异常数量
                    if (options != null && options.IsAllStockuped && (waveOrderStockupDetail.DISTRIBUTE_QTY ?? 0) > 0)
                    {
                        orderDetailFails.Add(new SyncResult
                        {
                            DATA_ID = skuId,
                            ERROR_MSG = "库存不足,不能全部备货"
                        });
                        continue;
                    }


                    // Exceed records are gathered only from SKUs that passed every check.
                    foreach (var processor in processors)
                    {
                        if (processor.Exceeds != null && processor.Exceeds.Count > 0)
                        {
                            ExceedStockupDetails.AddRange(processor.Exceeds);
                        }
                    }

                    stockups.AddRange(stockupDetails);
                }
            }

            return stockups;
        }

        /// <summary>
        /// 获取库存
        /// </summary>
        /// <returns></returns>
        private List<vinventory> GetVinventory(List<string> skuIds, string strategyFirst, List<rotation_rule_detail> rotationRuleList, string invWhere = "")
        {
            var locwhere = string.Empty;
            var rotationWhere = string.Empty;

            // Usages become an IN list with single quotes doubled: ["StorageLoc","Pick'A"] gives
            // IN ('StorageLoc','Pick''A').
            if (LocUsages.Count > 0)
            {
                List<string> locValue = LocUsages;
                string inLocValue = string.Empty;
                for (int i = 0; i < locValue.Count; i++)
                {
                    inLocValue += "'" + (locValue[i] ?? string.Empty).Replace("'", "''") + "',";
                }
                if (!string.IsNullOrEmpty(inLocValue))
                {
                    locwhere += string.Format(" AND LOCATION.LOC_USAGE_SC IN ({0}) ", inLocValue.TrimEnd(','));
                }
            }
            // Only lots whose SKU_PROPERTY is 'OK' are candidates, whatever the template or rule
            // says.
            locwhere += " AND  LOT_ATTRIBUTE.SKU_PROPERTY='OK' ";

            locwhere += invWhere;
            if (rotationRuleList.Count > 0)
            {
                rotationWhere = CommonMethod.RotationRuleList2Sql(rotationRuleList);
            }

            // Default order: smallest free quantity first (INV minus ALLOCATED, PICKED, PUTAWAY,
            // HOLD and TAKEUP), so a location with 2 free comes before one with 50; then distance,
            // then logical location.
            var sql = string.Format("  (INV_LOT_LOC_LPN_CASE.INV_QTY - INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY - INV_LOT_LOC_LPN_CASE.PICKED_QTY - INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY - INV_LOT_LOC_LPN_CASE.HOLD_QTY - INV_LOT_LOC_LPN_CASE.TAKEUP_QTY) ASC , LOCATION.COORD_LOC_DIST ASC  , LOCATION.PK_LOGICAL_LOC ASC ");

            //当客户有其自行方法的排序规则，优先进行指定排序，然后根据LOC距离及序数排序
            if (!string.IsNullOrEmpty(rotationWhere))
            {
                // Strategy-first "Y" puts the default order ahead of the rotation rule; any other
                // value sorts by rotation first.
                if (strategyFirst == "Y")
                {
                    rotationWhere = string.Format(" ORDER BY {0},{1}", sql, rotationWhere);
                }
                else
                {
                    rotationWhere = string.Format(" ORDER BY {0},{1}", rotationWhere, sql);
                }
            }
            else
            {
                rotationWhere = string.Format(" ORDER BY {0} ", sql);
            }

            // The owner, SKUs and the extra where-and-order text go into one statement; the
            // template's location filter is applied to the loaded rows afterwards.
            var str = DBSql.GetManualAllocate(service.Order.OWNER_ID, skuIds, locwhere + rotationWhere);
            var objArrList = CommonMethod.GetDataObjectList<vinventory>(unitofWork.DataContext, str);

            return Filters(objArrList);
        }

        private bool IsValidFilterValue(object[] filterValues)
        {
            // Rules: no values is invalid; all null is valid (no condition); nulls mixed with
            // values are invalid; otherwise exactly one distinct value is needed. [5, 5] passes,
            // ["A", null] fails.
            if (filterValues == null || filterValues.Length == 0)
            {
                return false;
            }
            var firstNot = filterValues.FirstOrDefault(n => n != null);
            if (firstNot == null)
            {
                return true;
            }
            if (filterValues.Any(n => n == null))
            {
                return false;
            }
            var countDistinct = 0;
            if (firstNot is String)
            {
                countDistinct = filterValues.Select(n => Convert.ToString(n)).Distinct().Count();
            }
            else if (firstNot is decimal?)
            {
                countDistinct = filterValues.Select(n => (n as decimal?).Value).Distinct().Count();
            }
            else if (firstNot is decimal)
            {
                countDistinct = filterValues.Select(n => Convert.ToDecimal(n)).Distinct().Count();
            }

            else if (firstNot is DateTime?)
            {
                countDistinct = filterValues.Select(n => (n as DateTime?).Value).Distinct().Count();
            }
            else if (firstNot is DateTime)
            {
                countDistinct = filterValues.Select(n => Convert.ToDateTime(n)).Distinct().Count();
            }
            else
            {
                // Any other type is treated as a single value without comparing.
                countDistinct = 1;//暂时当成基本数据类型
            }

            return countDistinct == 1;
        }

        private string RenInventoryWhere(string field, object val)
        {
            // A null value adds no condition.
            if (val == null)
            {
                return string.Empty;
            }
            string valueStr = null;
            if (val is DateTime || val is DateTime?)
            {
                // Dates are written as "yyyy/MM/dd HH:mm:ss" before the condition is built.
                valueStr = Convert.ToDateTime(val).ToString("yyyy/MM/dd HH:mm:ss");
            }
            else
            {
                valueStr = val.ToString();
            }
            // A condition is built against inventory, then against lot attributes; the second call
            // receives the first call's result.
            var invWhere = this.RenRepSearchWhere<inv_lot_loc_lpn_case>(field, valueStr.ToString(), "");
            invWhere += this.RenRepSearchWhere<lot_attribute>(field, valueStr, invWhere);
            return invWhere;
        }

        private List<string> GenerateLocFilters()
        {
            // Location filter rows of the wave template; with none, the method returns null and no
            // location filter applies.
            var locFilters = repo.GetByQuery<wave_template_location_filter>(s => s.WAVE_TEMPLATE_ID == this.Template.WAVE_TEMPLATE_ID, true, false);

            if (locFilters.Count > 0)
            {
                var where = locFilters.Select(s => new RuleSetValue()
                {
                    // LINE_ID is converted to an int to serve as the rule's sort order.
                    SortId = Convert.ToInt32(s.LINE_ID),
                    FiledValue = s.WAVE_FILTER_FIELD,
                    Group = s.WAVE_GROUP,
                    Logic = s.WAVE_LOGIC,
                    Op = s.OPERATOR,
                    Val = s.WAVE_FILTER_VALUE
                }).ToList().BuildSqlWhereByRule().ToString();

                // The rules are turned into a string predicate and run through
                // System.Linq.Dynamic.Core against locations, returning only LOC ids; no match
                // gives an empty list, which then filters out all inventory.
                var locIds = unitofWork.DataContext.locations.Where(where).Select(n => n.LOC).ToList();

                return locIds;
            }

            return null;
        }

        public IQueryable<vinventory> Filters(IQueryable<vinventory> search)
        {
            // Same filter as the list overload, for callers that still hold a query.
            if (IsFilterLoc)
            {
                search = search.Where(n => FilterLocIds.Contains(n.LOC));
            }
            return search;
        }


        public List<vinventory> Filters(List<vinventory> search)
        {
            // GetVinventory uses this overload on rows already loaded from the database.
            if (IsFilterLoc)
            {
                search = search.Where(n => FilterLocIds.Contains(n.LOC)).ToList();
            }
            return search;
        }



        private void UpdateShippOrderStatus(List<shipping_stockup_detail> stockupDetails)
        {
            // If change detection is off, it is turned on and the unit of work reset before order
            // data is loaded.
            if (!unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled)
            {
                unitofWork.DataContext.ChangeTracker.AutoDetectChangesEnabled = true;
                unitofWork.Reset();
            }

            var orders = new List<shipping_order>();
            var processs = new List<shipping_process>();
            var processLists = new List<shipping_process_list>();
            var orderDetails = new List<shipping_order_detail>();

            // Orders, processes, process lists and lines for every wave order are loaded in one
            // call, then split per order below.
            relatedData.Fill(service.AllOrderIds, orders, processs, processLists, orderDetails);
            process.SetRelatedData(relatedData);
            // The processor ignores the current order status, does not commit by itself and
            // batches its operations; Stockup commits afterwards.
            process.SetIsProcessIgnoreStatus(true);
            process.SetIsAutoCommit(false);
            process.BatchOperations();

            // Only orders that received lines are processed, each with its own related data and
            // its own stock-up lines.
            foreach (var n in stockupDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                var orderId = n.Key;
                relatedData.Register(orderId);

                relatedData.SetData(orders.FirstOrDefault(n => n.SHIPPING_ORDER_ID == orderId), processs.FirstOrDefault(n => n.ORDER_ID == orderId), processLists.Where(n => n.ORDER_ID == orderId).ToList(), orderDetails.Where(n => n.SHIPPING_ORDER_ID == orderId).ToList());
                process.SetProcessData(n.ToList());
                process.Exceute(n.Key);
            }

            // Runs the batched operations gathered while processing each order.
            process.Operations();
        }





        public IShippingWaveStockupModeStrategy SetOptions(WaveStockupOptions options)
        {
            // Returns the same instance so options can be set in a call chain.
            this.options = options;
            return this;
        }

        /// <summary>
        /// Stock-up by SKU, as the ZALMEZO strategy runs it but without distribution per customer:
        /// rule, the wave's open lines per SKU, free stock, stock-up lines, then save and statuses.
        /// </summary>
        public void Stockup()
        {
            // Reset comes first so failures, exceeds and location usages from an earlier run are
            // not carried over.
            Reset();
            var ruleDetail = GetAllocateRule();
            CheckHasAllocateRule(ruleDetail);
            var orderIds = service.AllOrderIds;
            var orderDetails = GetWaveOrderStockupDetails(WaveId);
            CheckStockupDetails(orderDetails);
            // Both must be set before GetSkuInvs and CalcStockupInvs, which read them.
            allOrderDetails = skuOrderDetails.SelectMany(n => n.Value).ToList();
            allSkuIds = skuOrderDetails.Keys.ToList();
            skuInvs = GetSkuInvs(ruleDetail);
            CheckHasInvs(skuInvs);
            // Netting against open stock-ups and replenishments can empty every SKU, hence the
            // second check.
            skuInvs = CalcStockupInvs(skuInvs);
            CheckHasInvs(skuInvs);
            CacheSkuInfo(allSkuIds);
            // The line map must exist before lines are generated, because the builder receives it.
            SetOrderLineMap(orderIds);
            var stockups = GenerateStockupDetails(orderDetails);
            NewStockups = stockups;
            // No lines, or a subclass that does not commit, ends the run with NewStockups already
            // set.
            if (stockups.Count == 0 || !IsCommit)
            {
                return;
            }
            // The new lines are handed to the repository before the transaction starts.
            repo.BatchInsert(stockups.ToArray());
            // Saving lines, order status and wave status share one transaction; any exception
            // rolls it back and is rethrown.
            using (var tran = unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    Commit();
                    UpdateShippOrderStatus(stockups);
                    unitofWork.Commit();
                    this.stockupService.UpdateWaveStatusById(service.Order, service.AllOrderIds);
                    unitofWork.Commit();
                    tran.Commit();
                }
                catch
                {
                    tran.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// The highest stock-up line id of each order line of the orders, keyed "|order|line|".
        /// </summary>
        protected virtual void SetOrderLineMap(List<string> orderIds)
        {
            // Orders without stock-up lines have no entry. Line ids 1 and 2.5 on one order line
            // give a maximum of 2.5, stored floored as 2.
            this.lineIdMap = repo.GetQueryableByQuery<shipping_stockup_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID))
                .GroupBy(n => new { n.SHIPPING_ORDER_ID, n.ORDER_LINE_ID })
                .Select(n => new { n.Key.SHIPPING_ORDER_ID, n.Key.ORDER_LINE_ID, LINE_ID = n.Max(m => m.LINE_ID) })
                .ToList()
                .ToDictionary(n => $"|{n.SHIPPING_ORDER_ID}|{n.ORDER_LINE_ID}|", n => Math.Floor(n.LINE_ID));
        }

        /// <summary>
        /// One row per SKU over the wave's open order lines (as the ZALMEZO strategy selects them):
        /// the quantity still to stock up is ordered minus stocked up.
        /// </summary>
        protected virtual List<WaveOrderStockupDetail> GetWaveOrderStockupDetails(string waveId)
        {
            // Excludes cancelled, closed, allocated, picked and shipped orders, frozen warnings,
            // manual stock-up lines, and lines already stocked up to their ORIGINAL_QTY.
            var invalidWarningStatus = (int)WarningStatus.Freeze.Ordinal();
            var invalidStatus = new List<int> { CommonStatus.Cancelled, CommonStatus.Closed, OrderStatus.Allocated, OrderStatus.Picked, OrderStatus.Shipped };
            skuOrderDetails = repo.GetQueryableByQuery<v_shipping_detail_list>(
                n => n.WAVE_ID == waveId
                && !invalidStatus.Contains(n.ORDER_STATUS_SC)
                && n.IS_MANUAL_STOCKUP == "N"
                && n.ORIGINAL_QTY > n.STOCKUP_QTY
                && n.WARNING_STATUS != invalidWarningStatus, true)
                .ToList().GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.ToList());
            var orderDetails = new List<WaveOrderStockupDetail>();
            var sortNo = 0;
            foreach (var skuOrder in skuOrderDetails)
            {
                // SortNo counts from 1 in dictionary order; PACK_ID and OWNER_ID come from the
                // SKU's first line.
                var detail = new WaveOrderStockupDetail
                {
                    SortNo = ++sortNo,
                    SKU_ID = skuOrder.Key,
                    ORIGINAL_QTY = skuOrder.Value.Sum(n => n.ORDER_QTY),
                    STOCKUP_QTY = skuOrder.Value.Sum(n => n.STOCKUP_QTY),
                    DISTRIBUTED_QTY = 0,
                    PALLET_QTY = 0,
                    PACK_ID = skuOrder.Value.FirstOrDefault()?.PACK_ID,
                    OWNER_ID = skuOrder.Value.FirstOrDefault()?.OWNER_ID
                };
                // Two lines with ORDER_QTY 10 and 5 and STOCKUP_QTY 4 and 0 give ORIGINAL_QTY 15,
                // STOCKUP_QTY 4 and DISTRIBUTE_QTY 11; null sums count as 0.
                detail.DISTRIBUTE_QTY = detail.ORIGINAL_QTY.GetValueOrDefault() - detail.STOCKUP_QTY.GetValueOrDefault();
                orderDetails.Add(detail);
            }
            return orderDetails;
        }
    }
}
