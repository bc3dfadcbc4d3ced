/*
 * Holds in-memory dictionaries of rule and strategy records keyed by ID: allocation,
 * pre-allocation, rotation, QC, stock-up, putaway, palletized and inventory-count rules, with
 * their details and filters. Every public getter follows the same path: look in the dictionary,
 * call the matching Add… loader on a miss, then read the dictionary again and return the entry or
 * a fallback. The fallback differs by getter. It may be null, an empty list or a new blank record,
 * or a direct indexer read that throws KeyNotFoundException when the loader left the key absent.
 * Some dictionaries are built in the constructor and others lazily by private properties, so code
 * must read those through the property.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using SCM.WMS7.Model.Models;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.Cache
{
    public partial class CacheRuleInfo
    {
        /// <summary>
        /// Work context passed to the constructor and kept for the lifetime of this cache instance.
        /// </summary>
        readonly Quantum.Framework.IWmsWorkContext _unity;
        /// <summary>
        /// 分配规则主表
        /// </summary>
        Dictionary<string, allocate_rule> _allocateRule;
        /// <summary>
        /// 分配规则明细表
        /// </summary>
        Dictionary<string, List<allocate_rule_detail>> _allocateRuleDetails;
        /// <summary>
        /// 预分配规则主表
        /// </summary>
        Dictionary<string, preallocate_rule> _preAllocateRule;
        /// <summary>
        /// 分配规则-订单过滤器明细表
        /// </summary>
        Dictionary<string, Dictionary<decimal, List<allocate_rule_order_filter>>> _allocateRuleOrderFilters;
        /// <summary>
        /// 分配规则-商品过滤器明细表
        /// </summary>
        Dictionary<string, Dictionary<decimal, List<allocate_rule_sku_filter>>> _allocateRuleSkuFilters;
        /// <summary>
        /// 分配策略主表
        /// </summary>
        Dictionary<string, allocate_strategy> _allocateStrateies;
        /// <summary>
        /// 库存轮动规则
        /// </summary>
        Dictionary<string, rotation_rule> _rotationRules;
        /// <summary>
        /// 库存轮动规则明细
        /// </summary>
        Dictionary<string, List<rotation_rule_detail>> _rotationRuleDetails;
        /// <summary>
        /// 轮动规则 分组 
        /// </summary>
        Dictionary<string, List<rotation_rule_group>> _rotationRuleGroupDetails;
        /// <summary>
        /// 收货检验规则明细
        /// </summary>
        Dictionary<string, List<qc_rule_detail>> QcRuleDetails
        {
            get
            {
                // The constructor never sets _qcRuleDetails, so it stays null until this getter
                // first runs; reading the field directly before then would give null.
                if (_qcRuleDetails == null)
                {
                    _qcRuleDetails = new Dictionary<string, List<qc_rule_detail>>();
                }
                return _qcRuleDetails;
            }
        }

        Dictionary<string, List<qc_rule_detail>> _qcRuleDetails;
        /// <summary>
        /// 补货规则
        /// </summary>
        Dictionary<string, stockup_rule> _stockupRule;
        /// <summary>
        /// 补货规则明细
        /// </summary>
        Dictionary<string, List<stockup_rule_detail>> _stockupRuleDetails;
        /// <summary>
        /// Lazy accessor for _stockupRuleDetails, which the constructor leaves null; the detail
        /// getter goes through this property for that reason.
        /// </summary>
        Dictionary<string, List<stockup_rule_detail>> StockupRuleDetails
        {
            get
            {
                if (_stockupRuleDetails == null)
                {
                    _stockupRuleDetails = new Dictionary<string, List<stockup_rule_detail>>();
                }
                return _stockupRuleDetails;
            }
        }
        /// <summary>
        /// 上架规则
        /// </summary>
        Dictionary<string, putaway_rule> _putawayRule;
        /// <summary>
        /// 上架策略
        /// </summary>
        Dictionary<string, putaway_strategy> _putawayStrategies;
        /// <summary>
        /// 上架规则明细
        /// </summary>
        Dictionary<string, List<putaway_rule_detail>> _putawayRuleDetails;
        /// <summary>
        /// Lazy accessor for _putawayRuleDetails; the field is null until this getter runs once.
        /// </summary>
        Dictionary<string, List<putaway_rule_detail>> PutawayRuleDetails
        {
            get
            {
                if (_putawayRuleDetails == null)
                {
                    _putawayRuleDetails = new Dictionary<string, List<putaway_rule_detail>>();
                }
                return _putawayRuleDetails;
            }
        }
        /// <summary>
        /// _putawayRule is created only here, not in the constructor, so GetPutawayRule must use
        /// this property rather than the field.
        /// </summary>
        Dictionary<string, putaway_rule> PutawayRules
        {
            get
            {
                if (_putawayRule == null)
                {
                    _putawayRule = new Dictionary<string, putaway_rule>();
                }
                return _putawayRule;
            }
        }
        /// <summary>
        /// 上架规则-订单过滤器
        /// </summary>
        Dictionary<string, List<putaway_rule_order_filter>> _putawayRuleOrderFilters;
        /// <summary>
        /// Putaway order filters are stored as one flat list per rule ID, unlike the allocation
        /// filters, which are grouped by line; the ByLineId getters filter this list by LINE_ID.
        /// </summary>
        Dictionary<string, List<putaway_rule_order_filter>> PutawayRuleOrderFilters
        {
            get
            {
                if (_putawayRuleOrderFilters == null)
                {
                    _putawayRuleOrderFilters = new Dictionary<string, List<putaway_rule_order_filter>>();
                }
                return _putawayRuleOrderFilters;
            }
        }
        /// <summary>
        /// 上架规则-收货过滤器
        /// </summary>
        Dictionary<string, List<putaway_rule_receiving_filter>> _putawayRuleReceivingFilters;
        /// <summary>
        /// Lazy accessor for receiving filters, flat per rule ID like the order filters.
        /// </summary>
        Dictionary<string, List<putaway_rule_receiving_filter>> PutawayRuleReceivingFilters
        {
            get
            {
                if (_putawayRuleReceivingFilters == null)
                {
                    _putawayRuleReceivingFilters = new Dictionary<string, List<putaway_rule_receiving_filter>>();
                }
                return _putawayRuleReceivingFilters;
            }
        }
        /// <summary>
        /// 上架规则-商品过滤器
        /// </summary>
        Dictionary<string, List<putaway_rule_sku_filter>> _putawayRuleSkuFilters;
        /// <summary>
        /// Lazy accessor for putaway SKU filters, flat per rule ID.
        /// </summary>
        Dictionary<string, List<putaway_rule_sku_filter>> PutawayRuleSkuFilters
        {
            get
            {
                if (_putawayRuleSkuFilters == null)
                {
                    _putawayRuleSkuFilters = new Dictionary<string, List<putaway_rule_sku_filter>>();
                }
                return _putawayRuleSkuFilters;
            }
        }
        /// <summary>
        /// 上架规则-排序规则
        /// </summary>
        Dictionary<string, List<putaway_rule_sort>> _putawayRuleSorts;
        /// <summary>
        /// Lazy accessor for putaway sort rows; the field is null until first read here.
        /// </summary>
        Dictionary<string, List<putaway_rule_sort>> PutawayRuleSorts
        {
            get
            {
                if (_putawayRuleSorts == null)
                {
                    _putawayRuleSorts = new Dictionary<string, List<putaway_rule_sort>>();
                }
                return _putawayRuleSorts;
            }
        }

        /// <summary>
        /// 托盘策略
        /// </summary>
        Dictionary<string, palletized_rule> _palletizedRule;
        /// <summary>
        /// 盘点差异处理规则
        /// </summary>
        Dictionary<string, inv_count_difference_rule> _countDiffRule;
        /// <summary>
        /// 盘点规则
        /// </summary>
        Dictionary<string, inv_count_rule> _countRule;

        /// <summary>
        /// The constructor already creates _countRule, so on a new instance this null check finds
        /// it set and just returns it.
        /// </summary>
        Dictionary<string, inv_count_rule> CountRule
        {
            get
            {
                if (_countRule == null)
                {
                    _countRule = new Dictionary<string, inv_count_rule>();
                }

                return _countRule;
            }
        }
        /// <summary>
        /// 盘点规则详情
        /// </summary>
        Dictionary<string, List<inv_count_rule_detail>> _countRuleDetails;
        /// <summary>
        /// Lazy accessor; _countRuleDetails is not created by the constructor.
        /// </summary>
        Dictionary<string, List<inv_count_rule_detail>> CountRuleDetails
        {
            get
            {
                if (_countRuleDetails == null)
                {
                    _countRuleDetails = new Dictionary<string, List<inv_count_rule_detail>>();
                }

                return _countRuleDetails;
            }
        }

        public virtual bool IsNoTracking { get; set; }

        /// <summary>
        /// Builds the dictionaries that have no lazy property; the QC, stock-up detail, putaway and
        /// count-detail dictionaries are left null for their properties to create on first use.
        /// </summary>
        public CacheRuleInfo(IWmsWorkContext unity)
        {
            _unity = unity;

            _allocateRule = new Dictionary<string, allocate_rule>();
            _allocateRuleDetails = new Dictionary<string, List<allocate_rule_detail>>();
            _allocateRuleOrderFilters = new Dictionary<string, Dictionary<decimal, List<allocate_rule_order_filter>>>();
            _allocateRuleSkuFilters = new Dictionary<string, Dictionary<decimal, List<allocate_rule_sku_filter>>>();
            _allocateStrateies = new Dictionary<string, allocate_strategy>();
            _rotationRules = new Dictionary<string, rotation_rule>();
            _rotationRuleDetails = new Dictionary<string, List<rotation_rule_detail>>();
            _rotationRuleGroupDetails = new Dictionary<string, List<rotation_rule_group>>();
            _stockupRule = new Dictionary<string, stockup_rule>();
            _palletizedRule = new Dictionary<string, palletized_rule>();
            _countDiffRule = new Dictionary<string, inv_count_difference_rule>();
            _countRule = new Dictionary<string, inv_count_rule>();
            _preAllocateRule = new Dictionary<string, preallocate_rule>();
            _putawayStrategies = new Dictionary<string, putaway_strategy>();
        }

        /// <summary>
        /// 获取分配规则
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public allocate_rule GetAllocateRule(string allocateRuleId)
        {
            // Dictionary.ContainsKey throws ArgumentNullException for a null key, so a null ID
            // fails here before any load.
            if (!_allocateRule.ContainsKey(allocateRuleId))
            {
                AddAllocateRules(allocateRuleId);
            }

            // The second check is needed because the load may add nothing for an unknown ID; then
            // this returns null, and the next call for that ID tries the load again.
            if (_allocateRule.ContainsKey(allocateRuleId))
            {
                return _allocateRule[allocateRuleId];
            }
            return null;
        }

        /// <summary>
        /// 根据规则ID获取分配规则明细
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public List<allocate_rule_detail> GetAllocateRuleDetails(string allocateRuleId)
        {
            // Guards null and empty IDs first: a null key would make ContainsKey throw, and both
            // cases return a fresh empty list without loading.
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                return new List<allocate_rule_detail>();
            }
            if (!_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleDetails(allocateRuleId);
            }

            if (_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                // Returns the cached list itself, not a copy, so items a caller adds or removes
                // are seen by every later caller for this ID.
                return _allocateRuleDetails[allocateRuleId];
            }
            return new List<allocate_rule_detail>();
        }

        /// <summary>
        /// 根据规则ID获取分配规则明细
        /// </summary>
        /// <param name="allocateRuleIds"></param>
        /// <returns></returns>
        public List<allocate_rule_detail> GetAllocateRuleDetails(string[] allocateRuleIds)
        {
            // Reads only what is already cached and triggers no load, so an ID not yet fetched by
            // the single-ID overload contributes nothing. The details of all matching IDs are
            // merged in dictionary enumeration order. A null array throws inside Contains.
            return _allocateRuleDetails.Where(w => allocateRuleIds.Contains(w.Key)).SelectMany(s => s.Value).ToList();
        }

        /// <summary>
        /// 根据规则ID获取分配规则明细
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public allocate_rule_detail GetAllocateRuleDetail(string allocateRuleId, decimal lineId)
        {
            // Loads on a miss like the other getters; a null ID throws in ContainsKey.
            if (!_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleDetails(allocateRuleId);
            }

            if (_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                return _allocateRuleDetails[allocateRuleId].FirstOrDefault(n => n.LINE_ID == lineId);
            }

            return null;
        }

        /// <summary>
        /// 获取分配规则-订单过滤器
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public List<allocate_rule_order_filter> GetAllocateRuleOrderFilters(string allocateRuleId)
        {
            // Order filters are cached per rule ID and grouped by decimal line ID underneath.
            if (!_allocateRuleOrderFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleOrderFilters(allocateRuleId);
            }

            if (_allocateRuleOrderFilters.ContainsKey(allocateRuleId))
            {
                return _allocateRuleOrderFilters[allocateRuleId].SelectMany(n => n.Value).ToList();
            }
            return new List<allocate_rule_order_filter>();
        }

        /// <summary>
        /// 获取分配规则-订单过滤器
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public List<allocate_rule_order_filter> GetAllocateRuleOrderFilters(string allocateRuleId, decimal lineId)
        {
            if (!_allocateRuleOrderFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleOrderFilters(allocateRuleId);
            }

            if (_allocateRuleOrderFilters.ContainsKey(allocateRuleId) && _allocateRuleOrderFilters[allocateRuleId].ContainsKey(lineId))
            {
                // ToList gives the caller a new list, but the filter objects in it are the same
                // instances held by the cache.
                return _allocateRuleOrderFilters[allocateRuleId][lineId].ToList();
            }
            return new List<allocate_rule_order_filter>();
        }


        /// <summary>
        /// 获取分配规则-商品过滤器明细
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public List<allocate_rule_sku_filter> GetAllocateRuleSkuFilters(string allocateRuleId)
        {
            // SKU filters use the same two-level layout as order filters: rule ID, then line ID.
            if (!_allocateRuleSkuFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleSkuFilters(allocateRuleId);
            }

            if (_allocateRuleSkuFilters.ContainsKey(allocateRuleId))
            {
                // Merges all lines' SKU filters into one new list; an ID the load does not find
                // yields an empty list.
                return _allocateRuleSkuFilters[allocateRuleId].SelectMany(n => n.Value).ToList();
            }
            return new List<allocate_rule_sku_filter>();
        }

        /// <summary>
        /// 获取分配规则-商品过滤器明细
        /// </summary>
        /// <param name="allocateRuleId"></param>
        /// <returns></returns>
        public List<allocate_rule_sku_filter> GetAllocateRuleSkuFilters(string allocateRuleId, decimal lineId)
        {
            if (!_allocateRuleSkuFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleSkuFilters(allocateRuleId);
            }

            // Needs the rule and the line to be cached; any other case falls through to an empty
            // list.
            if (_allocateRuleSkuFilters.ContainsKey(allocateRuleId) && _allocateRuleSkuFilters[allocateRuleId].ContainsKey(lineId))
            {
                return _allocateRuleSkuFilters[allocateRuleId][lineId].ToList();
            }
            return new List<allocate_rule_sku_filter>();
        }

        /// <summary>
        /// 获取分配策略
        /// </summary>
        /// <param name="stagegyId"></param>
        /// <returns></returns>
        public allocate_strategy GetAllocateStagegy(string stagegyId)
        {
            // Strategy IDs are looked up the same way as rule IDs: load on a miss, then null if
            // still absent.
            if (!_allocateStrateies.ContainsKey(stagegyId))
            {
                AddAllocateStateies(stagegyId);
            }

            if (_allocateStrateies.ContainsKey(stagegyId))
            {
                return _allocateStrateies[stagegyId];
            }

            return null;
        }

        /// <summary>
        /// 获取轮动规则
        /// </summary>
        /// <param name="rotationRuleId"></param>
        /// <returns></returns>
        public rotation_rule GetRatationRule(string rotationRuleId)
        {
            // Returns null when the load finds no rotation rule for this ID.
            if (!_rotationRules.ContainsKey(rotationRuleId))
            {
                AddRotationRules(rotationRuleId);
            }

            if (_rotationRules.ContainsKey(rotationRuleId))
            {
                return _rotationRules[rotationRuleId];
            }

            return null;
        }

        /// <summary>
        /// 获取轮动规则详情
        /// </summary>
        /// <param name="rotationRuleId"></param>
        /// <returns></returns>
        public virtual List<rotation_rule_detail> GetRatationRuleDetails(string rotationRuleId)
        {
            // Virtual, so a subclass can supply rotation details another way. The base version
            // returns the cached list itself, or a new empty list when the ID is not found.
            if (!_rotationRuleDetails.ContainsKey(rotationRuleId))
            {
                AddRotationRuleDetails(rotationRuleId);
            }

            if (_rotationRuleDetails.ContainsKey(rotationRuleId))
            {
                return _rotationRuleDetails[rotationRuleId];
            }

            return new List<rotation_rule_detail>();
        }



        /// <summary>
        /// Rotation rule groups are keyed by the rotation rule ID; a miss after loading gives an
        /// empty list.
        /// </summary>
        public List<rotation_rule_group> GetRatationRuleGroupDetails(string rotationRuleId)
        {
            if (!_rotationRuleGroupDetails.ContainsKey(rotationRuleId))
            {
                AddRotationRuleGroupDetails(rotationRuleId);
            }

            if (_rotationRuleGroupDetails.ContainsKey(rotationRuleId))
            {
                return _rotationRuleGroupDetails[rotationRuleId];
            }

            return new List<rotation_rule_group>();
        }

        /// <summary>
        /// 收货检验规则明细
        /// </summary>
        /// <param name="qcRuleId"></param>
        /// <returns></returns>
        public List<qc_rule_detail> GetQcRuleDetails(string qcRuleId)
        {
            // Goes through the QcRuleDetails property so the dictionary exists before ContainsKey
            // runs.
            if (!QcRuleDetails.ContainsKey(qcRuleId))
            {
                AddQcRuleDetails(qcRuleId);
            }

            // No second check here: the load must leave an entry for qcRuleId, otherwise this
            // indexer throws KeyNotFoundException.
            return QcRuleDetails[qcRuleId];
        }

        /// <summary>
        /// 补货规则明细
        /// </summary>
        /// <param name="stockupRuleId"></param>
        /// <returns></returns>
        public List<stockup_rule_detail> GetStockupRuleDetails(string stockupRuleId)
        {
            // Same path as the QC getter: lazy dictionary, load on a miss.
            if (!StockupRuleDetails.ContainsKey(stockupRuleId))
            {
                AddStockupRuleDetails(stockupRuleId);
            }

            // Direct indexer read; throws KeyNotFoundException if the load added no entry for this
            // ID.
            return StockupRuleDetails[stockupRuleId];
        }

        /// <summary>
        /// 补货规则
        /// </summary>
        /// <param name="stockupRuleId"></param>
        /// <returns></returns>
        public stockup_rule GetStockupRule(string stockupRuleId)
        {
            if (!_stockupRule.ContainsKey(stockupRuleId))
            {
                AddStockupRules(stockupRuleId);
            }

            if (_stockupRule.ContainsKey(stockupRuleId))
            {
                return _stockupRule[stockupRuleId];
            }
            // On a miss this returns a new blank stockup_rule rather than null, so a null check on
            // the result cannot tell a missing rule from a found one.
            return new stockup_rule();
        }

        public List<putaway_rule_detail> GetPutawayRuleDetails(string putawayRuleId)
        {
            if (!PutawayRuleDetails.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleDetails(putawayRuleId);
            }

            // Direct indexer read, which needs the load to have added the key.
            return PutawayRuleDetails[putawayRuleId];
        }

        public putaway_rule GetPutawayRule(string putawayRuleId)
        {
            if (!PutawayRules.ContainsKey(putawayRuleId))
            {
                AddPutawayRules(putawayRuleId);
            }

            // Uses the lazy PutawayRules property; _putawayRule itself is null until that property
            // runs.
            if (PutawayRules.ContainsKey(putawayRuleId))
            {
                return PutawayRules[putawayRuleId];
            }

            // Like the stock-up getter, a missing putaway rule yields a new blank record, not
            // null.
            return new putaway_rule();
        }

        public List<putaway_rule_order_filter> GetPutawayRuleOrderFilters(string putawayRuleId)
        {
            if (!PutawayRuleOrderFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleOrderFilters(putawayRuleId);
            }

            // Returns the cached flat list for the rule; there is no fallback if the key is
            // absent.
            return PutawayRuleOrderFilters[putawayRuleId];
        }
        public List<putaway_rule_receiving_filter> GetPutawayRuleReceivingFilters(string putawayRuleId)
        {
            if (!PutawayRuleReceivingFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleReceivingFilters(putawayRuleId);
            }

            // Indexer read of the cached receiving filter list for this rule.
            return PutawayRuleReceivingFilters[putawayRuleId];
        }
        public List<putaway_rule_sku_filter> GetPutawayRuleSkuFilters(string putawayRuleId)
        {
            if (!PutawayRuleSkuFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleSkuFilters(putawayRuleId);
            }

            // Indexer read of the cached SKU filter list for this rule.
            return PutawayRuleSkuFilters[putawayRuleId];
        }
        public List<putaway_rule_order_filter> GetPutawayRuleOrderFiltersByLineId(string putawayRuleId, decimal lineid)
        {
            if (!PutawayRuleOrderFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleOrderFilters(putawayRuleId);
            }

            return PutawayRuleOrderFilters[putawayRuleId].Where(w => w.LINE_ID == lineid).ToList();
        }
        public List<putaway_rule_receiving_filter> GetPutawayRuleReceivingFiltersByLineId(string putawayRuleId, decimal lineid)
        {
            if (!PutawayRuleReceivingFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleReceivingFilters(putawayRuleId);
            }

            // Same line filter over the receiving filters; the rule's list must exist or the
            // indexer throws first.
            return PutawayRuleReceivingFilters[putawayRuleId].Where(w => w.LINE_ID == lineid).ToList();
        }
        public List<putaway_rule_sku_filter> GetPutawayRuleSkuFiltersByLineId(string putawayRuleId, decimal lineid)
        {
            if (!PutawayRuleSkuFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleSkuFilters(putawayRuleId);
            }

            // Same line filter over the SKU filters; a result with no match is an empty list, not
            // null.
            return PutawayRuleSkuFilters[putawayRuleId].Where(w => w.LINE_ID == lineid).ToList();
        }
        public List<putaway_rule_sort> GetPutawayRuleSorts(string putawayRuleId)
        {
            if (!PutawayRuleSorts.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleSorts(putawayRuleId);
            }

            // Returns the cached sort rows for the rule, in the order they are held in the list.
            return PutawayRuleSorts[putawayRuleId];
        }

        public palletized_rule GetPalletizedRule(string palletizedRuleId)
        {
            if (!_palletizedRule.ContainsKey(palletizedRuleId))
            {
                // Uses the generic AddRules, passing the target dictionary, two key selectors over
                // PALLETIZED_RULE_ID and the requested ID.
                AddRules(_palletizedRule, n => n.PALLETIZED_RULE_ID, g => g.PALLETIZED_RULE_ID, palletizedRuleId);
            }

            // Indexer read with no fallback; an ID the load does not add throws
            // KeyNotFoundException.
            return _palletizedRule[palletizedRuleId];
        }

        /// <summary>
        /// 获取盘点差异处理规则
        /// </summary>
        /// <param name="countDiffRuleId"></param>
        /// <returns></returns>
        public inv_count_difference_rule GetCountDiffRule(string countDiffRuleId)
        {
            // Loads the count-difference rule on a miss; a null ID throws in ContainsKey.
            if (!_countDiffRule.ContainsKey(countDiffRuleId))
            {
                AddCountDiffRule(countDiffRuleId);
            }

            if (_countDiffRule.ContainsKey(countDiffRuleId))
            {
                return _countDiffRule[countDiffRuleId];
            }
            else
            {
                // Returns null when no count-difference rule was found for the ID.
                return null;
            }
        }

        /// <summary>
        /// 获取盘点规则
        /// </summary>
        /// <param name="countRuleId"></param>
        /// <returns></returns>
        public inv_count_rule GetCountRule(string countRuleId)
        {
            // Reads through CountRule; the null check inside that property keeps the dictionary
            // available.
            if (!CountRule.ContainsKey(countRuleId))
            {
                AddCountRule(countRuleId);
            }

            if (CountRule.ContainsKey(countRuleId))
            {
                return CountRule[countRuleId];
            }
            // A missing count rule gives null, matching the allocation and rotation rule getters.
            return null;
        }

        public List<inv_count_rule_detail> GetCountRuleDetails(string countRuleId)
        {
            if (!CountRuleDetails.ContainsKey(countRuleId))
            {
                // Loads the details into the lazily created CountRuleDetails dictionary.
                AddCountRuleDetail(countRuleId);
            }

            if (CountRuleDetails.ContainsKey(countRuleId))
            {
                return CountRuleDetails[countRuleId];
            }
            // Returns null, not an empty list, when the ID has no cached details, so callers must
            // check for null before iterating.
            return null;
        }

        public preallocate_rule GetPreAllocateRule(string preAllocateRuleId)
        {
            if (!_preAllocateRule.ContainsKey(preAllocateRuleId))
            {
                // Same generic AddRules path as the palletized rule, keyed on PREALLOCATE_RULE_ID.
                AddRules(_preAllocateRule, n => n.PREALLOCATE_RULE_ID, g => g.PREALLOCATE_RULE_ID, preAllocateRuleId);
            }

            // Indexer read with no fallback; throws KeyNotFoundException if the load added
            // nothing.
            return _preAllocateRule[preAllocateRuleId];
        }

        public putaway_strategy GetPutawayStrategy(string stagegyId)
        {
            if (!_putawayStrategies.ContainsKey(stagegyId))
            {
                // Generic load keyed on PUTAWAY_STRATEGY_ID into _putawayStrategies, which the
                // constructor creates.
                AddRules(_putawayStrategies, n => n.PUTAWAY_STRATEGY_ID, g => g.PUTAWAY_STRATEGY_ID, stagegyId);
            }

            // Direct indexer read; an unknown strategy ID throws rather than returning null.
            return _putawayStrategies[stagegyId];
        }
    }
}
