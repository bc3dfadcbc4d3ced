/*
 * Holds a per-instance cache of warehouse rule records and their details, filters and strategies,
 * keyed by rule id string, so that repeated lookups during one unit of work query the database
 * once per id rather than on every call. Each public Get method checks its dictionary, calls the
 * matching Add method for a missing id, then reads the dictionary again. The Add methods also take
 * arrays, so callers can preload many ids with a single query. Every loader resolves its
 * repository or service from the work context passed to the constructor. Many loaders also store
 * an empty list or null for ids that match no row, so that a miss is remembered; the single-record
 * loaders for allocate rules, allocate strategies, rotation rules, stock-up rules and putaway
 * rules do not, and they query again on the next miss.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.Contract.Log;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.Framework.Log;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Framework;
using Quantum.FrameWorkCore.WkOrg;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework.Infrastructure;

namespace SCM.WMS7.Service.Common.Cache
{
    /// <summary>
    /// 缓存规则信息
    /// </summary>
    public class CacheRuleInfo
    {
        /// <summary>
        /// 当前上下文
        /// </summary>
        private readonly IWmsWorkContext _unity;
        /// <summary>
        ///分配规则
        /// </summary>
        private Dictionary<string, allocate_rule> _allocateRule;
        /// <summary>
        /// 分配规则明细
        /// </summary>
        private Dictionary<string, List<allocate_rule_detail>> _allocateRuleDetails;
        /// <summary>
        /// 订单预分配规则
        /// </summary>
        private Dictionary<string, preallocate_rule> _preAllocateRule;
        /// <summary>
        /// 分配规则—订单过滤
        /// </summary>
        private Dictionary<string, Dictionary<decimal, List<allocate_rule_order_filter>>> _allocateRuleOrderFilters;
        /// <summary>
        /// 分配规则—货品过滤
        /// </summary>
        private Dictionary<string, Dictionary<decimal, List<allocate_rule_sku_filter>>> _allocateRuleSkuFilters;
        /// <summary>
        /// 分配策略
        /// </summary>
        private Dictionary<string, allocate_strategy> _allocateStrateies;
        /// <summary>
        /// 轮转策略
        /// </summary>
        private Dictionary<string, rotation_rule> _rotationRules;
        /// <summary>
        /// 轮转规则明细
        /// </summary>
        private Dictionary<string, List<rotation_rule_detail>> _rotationRuleDetails;
        /// <summary>
        /// 轮转规则分组明细
        /// </summary>
        private Dictionary<string, List<rotation_rule_group>> _rotationRuleGroupDetails;

        /// <summary>
        /// 品检规则明细
        /// </summary>
        private Dictionary<string, List<qc_rule_detail>> _qcRuleDetails;
        /// <summary>
        /// Creates the quality-check detail cache on first access, because the constructor does not
        /// create it; AddQcRuleDetails reads and writes only through this property, so it never
        /// sees a null dictionary.
        /// </summary>
        private Dictionary<string, List<qc_rule_detail>> QcRuleDetails
        {
            get
            {
                if (_qcRuleDetails == null)
                {
                    _qcRuleDetails = new Dictionary<string, List<qc_rule_detail>>();
                }
                return _qcRuleDetails;
            }
        }
        /// <summary>
        /// 备货规则
        /// </summary>
        private Dictionary<string, stockup_rule> _stockupRule;
        /// <summary>
        /// Stock-up rule details keyed by stock-up rule id; the StockupRuleDetails property creates
        /// this dictionary on first access, not the constructor.
        /// </summary>
        private Dictionary<string, List<stockup_rule_detail>> _stockupRuleDetails;
        /// <summary>
        /// AddStockupRuleDetails writes through the backing field directly. That write works only
        /// because its id filter reads this property first, which creates the field; with an empty
        /// id array the lambda never runs and neither is touched.
        /// </summary>
        private Dictionary<string, List<stockup_rule_detail>> StockupRuleDetails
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
        private Dictionary<string, putaway_rule> _putawayRule;
        /// <summary>
        /// Lazily created putaway rule cache. AddPutawayRules checks ids through this property in
        /// its loop before writing to _putawayRule, so the field exists by the time rows are added.
        /// </summary>
        private Dictionary<string, putaway_rule> PutawayRules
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
        /// 上架策略
        /// </summary>
        private Dictionary<string, putaway_strategy> _putawayStrategies;
        /// <summary>
        /// 上架规则明细
        /// </summary>
        private Dictionary<string, List<putaway_rule_detail>> _putawayRuleDetails;
        /// <summary>
        /// Putaway rule details keyed by putaway rule id, created on first access; every requested
        /// id ends up with an entry, which is why GetPutawayRuleDetails can index it without a
        /// second check.
        /// </summary>
        private Dictionary<string, List<putaway_rule_detail>> PutawayRuleDetails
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
        /// 上架规则 订单过滤
        /// </summary>
        private Dictionary<string, List<putaway_rule_order_filter>> _putawayRuleOrderFilters;
        /// <summary>
        /// Shared by GetPutawayRuleOrderFilters and GetPutawayRuleOrderFiltersByLineId. Both load
        /// every order filter of a rule once, and the by-line variant then filters that list in
        /// memory instead of querying per line.
        /// </summary>
        private Dictionary<string, List<putaway_rule_order_filter>> PutawayRuleOrderFilters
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
        /// 上架规则 收货过滤
        /// </summary>
        private Dictionary<string, List<putaway_rule_receiving_filter>> _putawayRuleReceivingFilters;
        /// <summary>
        /// Receiving filters keyed by putaway rule id, created on first access; one query per batch
        /// of uncached ids fills it, and per-line lookups filter the cached list.
        /// </summary>
        private Dictionary<string, List<putaway_rule_receiving_filter>> PutawayRuleReceivingFilters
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
        /// 上架规则 品类过滤
        /// </summary>
        private Dictionary<string, List<putaway_rule_sku_filter>> _putawayRuleSkuFilters;
        /// <summary>
        /// Sku filters keyed by putaway rule id, created on first access; rules with no sku filter
        /// rows are stored with an empty list so they are not queried again.
        /// </summary>
        private Dictionary<string, List<putaway_rule_sku_filter>> PutawayRuleSkuFilters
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
        /// 上架规则 货位排序
        /// </summary>
        private Dictionary<string, List<putaway_rule_sort>> _putawayRuleSorts;
        /// <summary>
        /// Location sort rows keyed by putaway rule id, created on first access; the lists keep the
        /// order the query returned, since nothing here sorts them.
        /// </summary>
        private Dictionary<string, List<putaway_rule_sort>> PutawayRuleSorts 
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
        /// 栈板化规则
        /// </summary>
        private Dictionary<string, palletized_rule> _palletizedRule;
        /// <summary>
        /// 盘点差异处理规则
        /// </summary>
        private Dictionary<string, inv_count_difference_rule> _countDiffRule;
        /// <summary>
        /// 盘点规则
        /// </summary>
        private Dictionary<string, inv_count_rule> _countRule;
        /// <summary>
        /// The constructor already creates _countRule, so in normal use this check finds it
        /// non-null. AddCountRule reads ids through this property and then writes through the
        /// field.
        /// </summary>
        private Dictionary<string, inv_count_rule> CountRule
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
        /// 盘点规则明细
        /// </summary>
        private Dictionary<string, List<inv_count_rule_detail>> _countRuleDetails;
        /// <summary>
        /// Count rule details keyed by count rule id, created on first access; an entry's value can
        /// be null, which GetCountRuleDetails passes on to its caller.
        /// </summary>
        private Dictionary<string, List<inv_count_rule_detail>> CountRuleDetails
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
        /// <summary>
        /// When true, AddAllocateRuleDetails and AddAllocateStateies apply EF Core AsNoTracking, so
        /// the entities they load are not tracked by the context for change detection. The other
        /// loaders ignore this flag, and it affects only ids loaded after it is set.
        /// </summary>
        public virtual bool IsNoTracking { get; set; }
       

        /// <summary>
        /// Keeps the work context that every loader uses to resolve its repository or service, and
        /// creates the dictionaries that have no lazy property. The putaway, quality-check,
        /// stock-up detail and count detail caches are created by their properties instead.
        /// </summary>
        public CacheRuleInfo(IWmsWorkContext unity)
        {
            _unity = unity;
            _allocateRule = new Dictionary<string, allocate_rule>();
            _allocateRuleDetails = new Dictionary<string, List<allocate_rule_detail>>();
            // The allocate-rule filter caches are nested: the outer key is the rule id and the
            // inner key is the filter's LINE_ID, so a per-line lookup is two dictionary reads with
            // no scan.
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
        /// 获取
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <returns>分配规则信息</returns>
        public allocate_rule GetAllocateRule(string allocateRuleId)
        {
            // Loads through the batch loader only on a miss. The second ContainsKey is needed
            // because AddAllocateRules stores nothing for an id with no row, so an unknown id
            // returns null and queries again on every call. A null id makes Dictionary.ContainsKey
            // throw ArgumentNullException.
            if (!_allocateRule.ContainsKey(allocateRuleId))
            {
                AddAllocateRules(new string[] { allocateRuleId });
            }
            if (_allocateRule.ContainsKey(allocateRuleId))
            {
                return _allocateRule[allocateRuleId];
            }
            return null;
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <returns>分配规则明细信息</returns>
        public List<allocate_rule_detail> GetAllocateRuleDetails(string allocateRuleId)
        {
            // Null or empty ids return a fresh empty list before any dictionary access, so neither
            // the cache nor the database is touched.
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                return new List<allocate_rule_detail>();
            }
            if (!_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleDetails(new string[] { allocateRuleId });
            }
            if (_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                // Returns the cached list itself, not a copy; adding to or removing from it
                // changes what later callers get for the same rule id.
                return _allocateRuleDetails[allocateRuleId];
            }

            // Fallback only: AddAllocateRuleDetails stores an empty list for every requested id
            // without rows, so after loading the key is present.
            return new List<allocate_rule_detail>();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="allocateRuleIds">分配规则IDs</param>
        /// <returns>分配规则明细信息</returns>
        public List<allocate_rule_detail> GetAllocateRuleDetails(string[] allocateRuleIds)
        {
            // Reads only what is already cached and never loads, so call AddAllocateRuleDetails
            // for the whole array first. Example: if the cache holds A with 2 rows and B with
            // none, the ids {A, B, C} yield A's 2 rows and nothing for the uncached C. A null
            // array makes the Contains call inside the lambda throw.
            return _allocateRuleDetails.Where(w => allocateRuleIds.Contains(w.Key)).SelectMany(s => s.Value).ToList();
        }
        /// <summary>
        /// Loads the rule's details if needed, then returns the first detail whose LINE_ID equals
        /// lineId, or null when no line matches. Unlike GetAllocateRuleDetails(string), it has no
        /// null-or-empty guard.
        /// </summary>
        public allocate_rule_detail GetAllocateRuleDetail(string allocateRuleId, decimal lineId)
        {
            if (!_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleDetails(new string[] { allocateRuleId });
            }
            if (_allocateRuleDetails.ContainsKey(allocateRuleId))
            {
                return _allocateRuleDetails[allocateRuleId].FirstOrDefault(n => n.LINE_ID == lineId);
            }

            return null;
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <returns>分配规则订单信息</returns>
        public List<allocate_rule_order_filter> GetAllocateRuleOrderFilters(string allocateRuleId)
        {
            // Flattens all per-line groups of the rule into a new list, so the caller can change
            // the list freely; the filter objects in it are still the cached instances.
            if (!_allocateRuleOrderFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleOrderFilters(new string[] { allocateRuleId });
            }
            if (_allocateRuleOrderFilters.ContainsKey(allocateRuleId))
            {
                return _allocateRuleOrderFilters[allocateRuleId].SelectMany(n => n.Value).ToList();
            }
            return new List<allocate_rule_order_filter>();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <returns>分配规则订单信息</returns>
        public List<allocate_rule_order_filter> GetAllocateRuleOrderFilters(string allocateRuleId, decimal lineId)
        {
            if (!_allocateRuleOrderFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleOrderFilters(new string[] { allocateRuleId });
            }
            // Both keys are checked, because a rule that has filters may have none on this line,
            // and a rule with no filter rows is cached as an empty inner dictionary.
            if (_allocateRuleOrderFilters.ContainsKey(allocateRuleId) && _allocateRuleOrderFilters[allocateRuleId].ContainsKey(lineId))
            {
                // ToList copies the line's group, so the cached list cannot be changed through the
                // result.
                return _allocateRuleOrderFilters[allocateRuleId][lineId].ToList();
            }
            return new List<allocate_rule_order_filter>();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <returns>分配规则货品信息</returns>
        public List<allocate_rule_sku_filter> GetAllocateRuleSkuFilters(string allocateRuleId)
        {
            if (!_allocateRuleSkuFilters.ContainsKey(allocateRuleId))
            {
                // Same load-then-read pattern as the order filters; a rule with no sku filter rows
                // gets an empty inner dictionary, so later calls return an empty list without
                // querying.
                AddAllocateRuleSkuFilters(new string[] { allocateRuleId });
            }
            if (_allocateRuleSkuFilters.ContainsKey(allocateRuleId))
            {
                return _allocateRuleSkuFilters[allocateRuleId].SelectMany(n => n.Value).ToList();
            }
            return new List<allocate_rule_sku_filter>();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="allocateRuleId">分配规则ID</param>
        /// <returns>分配规则订单信息</returns>
        public List<allocate_rule_sku_filter> GetAllocateRuleSkuFilters(string allocateRuleId, decimal lineId)
        {
            if (!_allocateRuleSkuFilters.ContainsKey(allocateRuleId))
            {
                AddAllocateRuleSkuFilters(new string[] { allocateRuleId });
            }
            if (_allocateRuleSkuFilters.ContainsKey(allocateRuleId) && _allocateRuleSkuFilters[allocateRuleId].ContainsKey(lineId))
            {
                return _allocateRuleSkuFilters[allocateRuleId][lineId].ToList();
            }
            return new List<allocate_rule_sku_filter>();
        }
        public allocate_strategy GetAllocateStagegy(string stagegyId)
        {
            // AddAllocateStateies records nothing for an id with no strategy row, so such an id
            // returns null and queries again on every call.
            if (!_allocateStrateies.ContainsKey(stagegyId))
            {
                AddAllocateStateies(new string[] { stagegyId });
            }
            if (_allocateStrateies.ContainsKey(stagegyId))
            {
                return _allocateStrateies[stagegyId];
            }
            return null;
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="rotationRuleId">轮转规则ID</param>
        /// <returns>轮转规则信息</returns>
        public rotation_rule GetRatationRule(string rotationRuleId)
        {
            if (!_rotationRules.ContainsKey(rotationRuleId))
            {
                // Rotation rules are cached only when found; an unknown id returns null below and
                // is looked up in the database again on the next call.
                AddRotationRules(new string[] { rotationRuleId });
            }
            if (_rotationRules.ContainsKey(rotationRuleId))
            {
                return _rotationRules[rotationRuleId];
            }
            return null;
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="rotationRuleId">轮转规则ID</param>
        /// <returns>轮转规则明细信息</returns>
        public virtual List<rotation_rule_detail> GetRatationRuleDetails(string rotationRuleId)
        {
            // Virtual, so a subclass can replace this lookup. The base loader stores an empty list
            // for rules without details, so the final return is only a fallback.
            if (!_rotationRuleDetails.ContainsKey(rotationRuleId))
            {
                AddRotationRuleDetails(new string[] { rotationRuleId });
            }
            if (_rotationRuleDetails.ContainsKey(rotationRuleId))
            {
                return _rotationRuleDetails[rotationRuleId];
            }
            return new List<rotation_rule_detail>();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="rotationRuleId">轮转规则ID</param>
        /// <returns>轮转规则明细分组信息</returns>
        public List<rotation_rule_group> GetRatationRuleGroupDetails(string rotationRuleId)
        {
            if (!_rotationRuleGroupDetails.ContainsKey(rotationRuleId))
            {
                // Rules without group rows are cached with an empty list by
                // AddRotationRuleGroupDetails, so a repeated miss does not query again.
                AddRotationRuleGroupDetails(new string[] { rotationRuleId });
            }
            if (_rotationRuleGroupDetails.ContainsKey(rotationRuleId))
            {
                return _rotationRuleGroupDetails[rotationRuleId];
            }
            return new List<rotation_rule_group>();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="qcRuleId">品检规则ID</param>
        /// <returns>品检规则明细信息</returns>
        public List<qc_rule_detail> GetQcRuleDetails(string qcRuleId)
        {
            // Indexes without a second ContainsKey, relying on AddQcRuleDetails to leave an entry
            // for every requested id, either the loaded rows or an empty list.
            if (!QcRuleDetails.ContainsKey(qcRuleId))
            {
                AddQcRuleDetails(new string[] { qcRuleId });
            }
            return QcRuleDetails[qcRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="stockupRuleId">备货规则ID</param>
        /// <returns>备货规则明细信息</returns>
        public List<stockup_rule_detail> GetStockupRuleDetails(string stockupRuleId)
        {
            // Indexes directly after loading, because AddStockupRuleDetails adds an empty list for
            // each requested id that had no detail rows.
            if (!StockupRuleDetails.ContainsKey(stockupRuleId))
            {
                AddStockupRuleDetails(new string[] { stockupRuleId });
            }
            return StockupRuleDetails[stockupRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="stockupRuleId">备货规则ID</param>
        /// <returns>备货规则信息</returns>
        public stockup_rule GetStockupRule(string stockupRuleId)
        {
            // AddStockupRules caches only rows whose IS_ACTIVE is "Y", so an inactive or unknown
            // id gets no entry and is queried again on each call.
            if (!_stockupRule.ContainsKey(stockupRuleId))
            {
                AddStockupRules(new string[] { stockupRuleId });
            }
            if (_stockupRule.ContainsKey(stockupRuleId))
            {
                return _stockupRule[stockupRuleId];
            }
            // A new default stockup_rule, which is not cached, is returned for inactive or unknown
            // ids, so callers cannot test for null to detect a missing rule here.
            return new stockup_rule();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns>上架规则明细信息</returns>
        public List<putaway_rule_detail> GetPutawayRuleDetails(string putawayRuleId)
        {
            // Indexes directly because the loader gives every requested id an entry, using an
            // empty list when the rule has no detail rows.
            if (!PutawayRuleDetails.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleDetails(new string[] { putawayRuleId });
            }
            return PutawayRuleDetails[putawayRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns>上架规则信息</returns>
        public putaway_rule GetPutawayRule(string putawayRuleId)
        {
            if (!PutawayRules.ContainsKey(putawayRuleId))
            {
                // Only active putaway rules are cached, so an inactive or unknown id misses here
                // on each call and queries again.
                AddPutawayRules(new string[] { putawayRuleId });
            }
            if (PutawayRules.ContainsKey(putawayRuleId))
            {
                return PutawayRules[putawayRuleId];
            }
            // Returns a fresh default putaway_rule instead of null when no active rule exists; the
            // default object is not cached.
            return new putaway_rule();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns>上架规则订单过滤信息</returns>
        public List<putaway_rule_order_filter> GetPutawayRuleOrderFilters(string putawayRuleId)
        {
            if (!PutawayRuleOrderFilters.ContainsKey(putawayRuleId))
            {
                // Loads all order filters of the rule once, storing an empty list if it has none,
                // so the indexer below always finds the key.
                AddPutawayRuleOrderFilters(new string[] { putawayRuleId });
            }
            return PutawayRuleOrderFilters[putawayRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns>上架规则收货过滤信息</returns>
        public List<putaway_rule_receiving_filter> GetPutawayRuleReceivingFilters(string putawayRuleId)
        {
            if (!PutawayRuleReceivingFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleReceivingFilters(new string[] { putawayRuleId });
            }
            return PutawayRuleReceivingFilters[putawayRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns>上架规则品类过滤信息</returns>
        public List<putaway_rule_sku_filter> GetPutawayRuleSkuFilters(string putawayRuleId)
        {
            if (!PutawayRuleSkuFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleSkuFilters(new string[] { putawayRuleId });
            }
            return PutawayRuleSkuFilters[putawayRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <param name="lineid">行号</param>
        /// <returns>上架规则订单过滤信息</returns>
        public List<putaway_rule_order_filter> GetPutawayRuleOrderFiltersByLineId(string putawayRuleId, decimal lineid)
        {
            if (!PutawayRuleOrderFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleOrderFilters(new string[] { putawayRuleId });
            }
            // Filters the cached list by LINE_ID into a new list; a line without filters, or a
            // rule without any, gives an empty list rather than null.
            return PutawayRuleOrderFilters[putawayRuleId].Where(w => w.LINE_ID == lineid).ToList();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <param name="lineid">行号</param>
        /// <returns>上架规则收货过滤信息</returns>
        public List<putaway_rule_receiving_filter> GetPutawayRuleReceivingFiltersByLineId(string putawayRuleId, decimal lineid)
        {
            if (!PutawayRuleReceivingFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleReceivingFilters(new string[] { putawayRuleId });
            }
            // Same in-memory line filter over the receiving filters cached for the whole rule; the
            // cache itself stays unchanged.
            return PutawayRuleReceivingFilters[putawayRuleId].Where(w => w.LINE_ID == lineid).ToList();
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <param name="lineid">行号</param>
        /// <returns>上架规则品类过滤信息</returns>
        public List<putaway_rule_sku_filter> GetPutawayRuleSkuFiltersByLineId(string putawayRuleId, decimal lineid)
        {
            if (!PutawayRuleSkuFilters.ContainsKey(putawayRuleId))
            {
                AddPutawayRuleSkuFilters(new string[] { putawayRuleId });
            }
            // Line lookup over the cached sku filters; repeated calls for other lines of the same
            // rule reuse the one query.
            return PutawayRuleSkuFilters[putawayRuleId].Where(w => w.LINE_ID == lineid).ToList();

        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="putawayRuleId">上架规则ID</param>
        /// <returns>上架规则货位排序信息</returns>
        public List<putaway_rule_sort> GetPutawayRuleSorts(string putawayRuleId)
        {
            if (!PutawayRuleSorts.ContainsKey(putawayRuleId))
            {
                // Loads the rule's location sorts on a miss; rules with no sort rows are cached as
                // empty lists.
                AddPutawayRuleSorts(new string[] { putawayRuleId });
            }
            return PutawayRuleSorts[putawayRuleId];
        }

        /// <summary>
        /// Collects the ids not yet cached, fetches them with one query, and adds each returned row
        /// under its ALLOCATE_RULE_ID. Ids that match no row are not recorded, so GetAllocateRule
        /// queries for them again.
        /// </summary>
        public void AddAllocateRules(string[] ruleIds)
        {
            List<string> newRuleIds = new List<string>();
            foreach (string item in ruleIds)
            {
                if (!_allocateRule.ContainsKey(item))
                {
                    newRuleIds.Add(item);
                }
            }
            // Skips the database when the array is empty or every id is already cached.
            // Dictionary.Add below needs the returned rows to carry distinct ALLOCATE_RULE_ID
            // values, and repeating an id in ruleIds does not repeat rows, because the query only
            // tests membership with Contains.
            if (newRuleIds.Count > 0)
            {
                IEnumerable<allocate_rule> rules = _unity.Resolve<CrudRepository<allocate_rule>>().GetByQuery(n => newRuleIds.Contains(n.ALLOCATE_RULE_ID));
                foreach (allocate_rule item in rules)
                {
                    _allocateRule.Add(item.ALLOCATE_RULE_ID, item);
                }
            }
        }
        /// <summary>
        /// Loads details for uncached ids with one query, groups them by rule id, then gives each
        /// requested id without rows an empty list, so every id passed in ends up with an entry.
        /// </summary>
        public void AddAllocateRuleDetails(string[] ruleIds)
        {
            // ruleDic is the cache field itself, not a copy, so the adds below go straight into
            // the cache.
            var ruleDic = _allocateRuleDetails;
            var newRuleIds = ruleIds.Where(n => !ruleDic.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                // The query stays an IQueryable until ToList runs it below, which is what allows
                // AsNoTracking to be added first.
                var ruleDetails = _unity.Resolve<CrudRepository<allocate_rule_detail>>().GetQueryableByQuery(n => newRuleIds.Contains(n.ALLOCATE_RULE_ID), false);
                if (IsNoTracking)
                {
                    ruleDetails = ruleDetails.AsNoTracking();
                }
                var temp =
                ruleDetails.ToList().GroupBy(n => n.ALLOCATE_RULE_ID);
                foreach (var rule in temp)
                {
                    ruleDic.Add(rule.Key, rule.ToList());
                }
                // Runs after the group adds, so only ids that are still absent get placeholders.
                // Distinct prevents a second Add when ruleIds repeats an id: {C, C} with no rows
                // yields one empty list for C.
                var noGivens = newRuleIds.Where(n => !ruleDic.ContainsKey(n)).Distinct().ToArray();
                foreach (var noGiven in noGivens)
                {
                    ruleDic.Add(noGiven, new List<allocate_rule_detail>());
                }
            }
        }
        /// <summary>
        /// Builds the nested cache: rows for uncached ids are grouped first by rule id, then,
        /// within each rule, by LINE_ID into an inner dictionary.
        /// </summary>
        public void AddAllocateRuleOrderFilters(string[] ruleIds)
        {
            var ruleDic = _allocateRuleOrderFilters;
            var newRuleIds = ruleIds.Where(n => !ruleDic.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var orderFilters = _unity.Resolve<CrudRepository<allocate_rule_order_filter>>().GetByQuery(n => newRuleIds.Contains(n.ALLOCATE_RULE_ID));
                foreach (var rule in orderFilters.GroupBy(n => n.ALLOCATE_RULE_ID))
                {
                    var temp = new Dictionary<decimal, List<allocate_rule_order_filter>>();
                    foreach (var gift in rule.GroupBy(n => n.LINE_ID))
                    {
                        // LINE_ID is nullable here; GetValueOrDefault files a null line id under
                        // key 0, so GetAllocateRuleOrderFilters(id, 0) returns those rows.
                        temp.Add(gift.Key.GetValueOrDefault(), gift.ToList());
                    }
                    ruleDic.Add(rule.Key, temp);
                }
                // Rules without any order filter get an empty inner dictionary, so later lookups
                // for them return empty lists without another query.
                var noGivens = newRuleIds.Where(n => !ruleDic.ContainsKey(n)).Distinct().ToArray();
                foreach (var noGiven in noGivens)
                {
                    ruleDic.Add(noGiven, new Dictionary<decimal, List<allocate_rule_order_filter>>());
                }
            }
        }
        /// <summary>
        /// Same two-level grouping as the order filters, applied to sku filter rows keyed by
        /// ALLOCATE_RULE_ID and then LINE_ID, with null line ids under key 0 and an empty inner
        /// dictionary for rules with no rows.
        /// </summary>
        public void AddAllocateRuleSkuFilters(string[] ruleIds)
        {
            var ruleDic = _allocateRuleSkuFilters;
            var newRuleIds = ruleIds.Where(n => !ruleDic.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var skuFilters = _unity.Resolve<CrudRepository<allocate_rule_sku_filter>>().GetByQuery(n => newRuleIds.Contains(n.ALLOCATE_RULE_ID));
                foreach (var rule in skuFilters.GroupBy(n => n.ALLOCATE_RULE_ID))
                {
                    var temp = new Dictionary<decimal, List<allocate_rule_sku_filter>>();
                    foreach (var gift in rule.GroupBy(n => n.LINE_ID))
                    {
                        temp.Add(gift.Key.GetValueOrDefault(), gift.ToList());
                    }
                    ruleDic.Add(rule.Key, temp);
                }
                var noGivens = newRuleIds.Where(n => !ruleDic.ContainsKey(n)).Distinct().ToArray();
                foreach (var noGiven in noGivens)
                {
                    ruleDic.Add(noGiven, new Dictionary<decimal, List<allocate_rule_sku_filter>>());
                }
            }
        }
        /// <summary>
        /// Loads strategies for uncached ids in one query, honouring IsNoTracking; ids with no
        /// strategy row get no entry, unlike the detail loaders.
        /// </summary>
        public void AddAllocateStateies(string[] stagegyIds)
        {
            var ruleDic = _allocateStrateies;
            var newRuleIds = stagegyIds.Where(n => !ruleDic.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var stagegies = _unity.Resolve<CrudRepository<allocate_strategy>>().GetQueryableByQuery(n => newRuleIds.Contains(n.ALLOCATE_STRATEGY_ID), false);
                if (IsNoTracking)
                {
                    stagegies = stagegies.AsNoTracking();
                }
                // ToList runs the deferred query once, after the optional AsNoTracking. Each
                // strategy id must occur in only one row, because Dictionary.Add is used.
                foreach (var stagegy in stagegies.ToList())
                {
                    ruleDic.Add(stagegy.ALLOCATE_STRATEGY_ID, stagegy);
                }
            }
        }
        /// <summary>
        /// Rotation rules use the same pattern as AddAllocateRules: filter the uncached ids, run
        /// one query, and add the found rows only.
        /// </summary>
        public void AddRotationRules(string[] rotationRuleIds)
        {
            List<string> newRotationRuleIds = new List<string>();
            foreach (string item in rotationRuleIds)
            {
                if (!_rotationRules.ContainsKey(item))
                {
                    newRotationRuleIds.Add(item);
                }
            }
            if (newRotationRuleIds.Count > 0)
            {
                var temp = _unity.Resolve<CrudRepository<rotation_rule>>();
                var rotationRule = temp.GetByQuery(n => newRotationRuleIds.Contains(n.ROTATION_RULE_ID));
                foreach (rotation_rule item in rotationRule)
                {
                    _rotationRules.Add(item.ROTATION_RULE_ID, item);
                }
            }
        }
        /// <summary>
        /// Groups rotation details by ROTATION_RULE_ID and gives each requested id without details
        /// an empty list, so GetRatationRuleDetails never reloads a rule with no details.
        /// </summary>
        public void AddRotationRuleDetails(string[] rotationRuleIds)
        {
            var ruleDic = _rotationRuleDetails;
            var newRuleIds = rotationRuleIds.Where(n => !ruleDic.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var rotationRuleDetails = _unity.Resolve<CrudRepository<rotation_rule_detail>>().GetByQuery(n => newRuleIds.Contains(n.ROTATION_RULE_ID), true);
                foreach (var rule in rotationRuleDetails.GroupBy(n => n.ROTATION_RULE_ID))
                {
                    ruleDic.Add(rule.Key, rule.ToList());
                }
                var noGivens = newRuleIds.Where(n => !ruleDic.ContainsKey(n)).Distinct().ToArray();
                foreach (var noGiven in noGivens)
                {
                    ruleDic.Add(noGiven, new List<rotation_rule_detail>());
                }
            }
        }
        /// <summary>
        /// Has no access modifier, so it is private; only GetRatationRuleGroupDetails fills this
        /// cache, one id at a time.
        /// </summary>
        void AddRotationRuleGroupDetails(string[] rotationRuleIds)
        {
            var ruleDic = _rotationRuleGroupDetails;
            var newRuleIds = rotationRuleIds.Where(n => !ruleDic.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var rotationRuleGroupDetails = _unity.Resolve<CrudRepository<rotation_rule_group>>().GetByQuery(n => newRuleIds.Contains(n.ROTATION_RULE_ID), true);
                foreach (var rule in rotationRuleGroupDetails.GroupBy(n => n.ROTATION_RULE_ID))
                {
                    ruleDic.Add(rule.Key, rule.ToList());
                }
                var noGivens = newRuleIds.Where(n => !ruleDic.ContainsKey(n)).Distinct().ToArray();
                foreach (var noGiven in noGivens)
                {
                    ruleDic.Add(noGiven, new List<rotation_rule_group>());
                }
            }
        }
        /// <summary>
        /// Gets details through IQcRuleService.GetRulDetails rather than a repository query, groups
        /// them by QC_RULE_ID, and adds an empty list for requested ids that returned nothing.
        /// </summary>
        public void AddQcRuleDetails(string[] qcRuleIds)
        {
            var newRuleIds = qcRuleIds.Where(n => !QcRuleDetails.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var qcRuleService = _unity.Resolve<IQcRuleService>();
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var qcRuleDetails = qcRuleService.GetRulDetails(
                    newRuleIds).GroupBy(n => n.QC_RULE_ID).ToArray();
                foreach (var rule in qcRuleDetails)
                {
                    QcRuleDetails.Add(rule.Key, rule.ToList());
                }
                // The placeholder pass runs when the group count differs from the id count; e.g.
                // {A, B} with rows only for A gives 1 group against 2 ids, so B gets an empty
                // list.
                if (qcRuleDetails.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !QcRuleDetails.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        QcRuleDetails.Add(noGiven, new List<qc_rule_detail>());
                    }
                }
            }
        }
        /// <summary>
        /// Loads stock-up details for uncached ids with one CrudRepositoryBase.GetByIDs call
        /// matched on STOCKUP_RULE_ID, then groups them by that id.
        /// </summary>
        public void AddStockupRuleDetails(string[] stockupRuleIds)
        {
            var newRuleIds = stockupRuleIds.Where(n => !StockupRuleDetails.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var stockupRuleDetails = _baseService.GetByIDs<stockup_rule_detail>(
                    n => n.STOCKUP_RULE_ID,
                    newRuleIds.ToList()).GroupBy(n => n.STOCKUP_RULE_ID).ToArray();
                foreach (var rule in stockupRuleDetails)
                {
                    // Writes through the field, which is non-null because the filter above read
                    // StockupRuleDetails and so created it.
                    _stockupRuleDetails.Add(rule.Key, rule.ToList());
                }
                // When fewer groups than ids come back, e.g. {A, B} with rows only for B, the
                // missing A is cached with an empty list.
                if (stockupRuleDetails.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !StockupRuleDetails.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _stockupRuleDetails.Add(noGiven, new List<stockup_rule_detail>());
                    }
                }
            }
        }

        /// <summary>
        /// Only active stock-up rules (IS_ACTIVE "Y") are loaded; inactive and unknown ids get no
        /// entry, which is why GetStockupRule falls back to a new object.
        /// </summary>
        public void AddStockupRules(string[] stockupRuleIds)
        {
            List<string> newRuleIds = new List<string>();
            foreach (string item in stockupRuleIds)
            {
                if (!_stockupRule.ContainsKey(item))
                {
                    newRuleIds.Add(item);
                }
            }
            if (newRuleIds.Count > 0)
            {
                var stockupRule = _unity.Resolve<CrudRepository<stockup_rule>>().GetByQuery(n => newRuleIds.Contains(n.STOCKUP_RULE_ID) && n.IS_ACTIVE == "Y");
                foreach (stockup_rule item in stockupRule)
                {
                    _stockupRule.Add(item.STOCKUP_RULE_ID, item);
                }
            }
        }
        /// <summary>
        /// Same GetByIDs-and-group pattern for putaway rule details, matched and grouped on
        /// PUTAWAY_RULE_ID.
        /// </summary>
        public void AddPutawayRuleDetails(string[] putawayRuleIds)
        {
            var newRuleIds = putawayRuleIds.Where(n => !PutawayRuleDetails.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var putawayRuleDetails = _baseService.GetByIDs<putaway_rule_detail>(
                    n => n.PUTAWAY_RULE_ID,
                    newRuleIds.ToList()).GroupBy(n => n.PUTAWAY_RULE_ID).ToArray();
                foreach (var rule in putawayRuleDetails)
                {
                    _putawayRuleDetails.Add(rule.Key, rule.ToList());
                }
                // Adds an empty list for each requested id that had no detail rows, so
                // GetPutawayRuleDetails can index the cache directly.
                if (putawayRuleDetails.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !PutawayRuleDetails.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _putawayRuleDetails.Add(noGiven, new List<putaway_rule_detail>());
                    }
                }
            }
        }

        /// <summary>
        /// Loads only active putaway rules, adding them through the field after the loop has
        /// created it via PutawayRules; misses are not recorded.
        /// </summary>
        public void AddPutawayRules(string[] putawayRuleIds)
        {
            List<string> newRuleIds = new List<string>();
            foreach (string item in putawayRuleIds)
            {
                if (!PutawayRules.ContainsKey(item))
                {
                    newRuleIds.Add(item);
                }
            }
            if (newRuleIds.Count > 0)
            {
                var putawayRule = _unity.Resolve<CrudRepository<putaway_rule>>().GetByQuery(n => newRuleIds.Contains(n.PUTAWAY_RULE_ID) && n.IS_ACTIVE == "Y");
                foreach (putaway_rule item in putawayRule)
                {
                    _putawayRule.Add(item.PUTAWAY_RULE_ID, item);
                }
            }
        }
        /// <summary>
        /// Loads order filters for uncached putaway rules in one call and groups them by rule;
        /// filters for every line of a rule stay together in one list.
        /// </summary>
        public void AddPutawayRuleOrderFilters(string[] putawayRuleIds)
        {
            var newRuleIds = putawayRuleIds.Where(n => !PutawayRuleOrderFilters.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var putawayRuleOrderFilters = _baseService.GetByIDs<putaway_rule_order_filter>(
                    n => n.PUTAWAY_RULE_ID,
                    newRuleIds.ToList()).GroupBy(n => n.PUTAWAY_RULE_ID).ToArray();
                foreach (var rule in putawayRuleOrderFilters)
                {
                    _putawayRuleOrderFilters.Add(rule.Key, rule.ToList());
                }
                // For example, for ids {A, B, C} where only A has order filters, B and C are
                // cached with empty lists.
                if (putawayRuleOrderFilters.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !PutawayRuleOrderFilters.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _putawayRuleOrderFilters.Add(noGiven, new List<putaway_rule_order_filter>());
                    }
                }
            }
        }
        /// <summary>
        /// Receiving filters follow the same pattern: one GetByIDs call, grouping by
        /// PUTAWAY_RULE_ID, and empty lists for ids with no rows.
        /// </summary>
        public void AddPutawayRuleReceivingFilters(string[] putawayRuleIds)
        {
            var newRuleIds = putawayRuleIds.Where(n => !PutawayRuleReceivingFilters.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var putawayRuleReceivingFilters = _baseService.GetByIDs<putaway_rule_receiving_filter>(
                    n => n.PUTAWAY_RULE_ID,
                    newRuleIds.ToList()).GroupBy(n => n.PUTAWAY_RULE_ID).ToArray();
                foreach (var rule in putawayRuleReceivingFilters)
                {
                    _putawayRuleReceivingFilters.Add(rule.Key, rule.ToList());
                }
                if (putawayRuleReceivingFilters.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !PutawayRuleReceivingFilters.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _putawayRuleReceivingFilters.Add(noGiven, new List<putaway_rule_receiving_filter>());
                    }
                }
            }
        }
        /// <summary>
        /// Sku filters are loaded and cached the same way, with an empty list for each rule without
        /// sku filter rows.
        /// </summary>
        public void AddPutawayRuleSkuFilters(string[] putawayRuleIds)
        {
            var newRuleIds = putawayRuleIds.Where(n => !PutawayRuleSkuFilters.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var putawayRuleSkuFilters = _baseService.GetByIDs<putaway_rule_sku_filter>(
                    n => n.PUTAWAY_RULE_ID,
                    newRuleIds.ToList()).GroupBy(n => n.PUTAWAY_RULE_ID).ToArray();
                foreach (var rule in putawayRuleSkuFilters)
                {
                    _putawayRuleSkuFilters.Add(rule.Key, rule.ToList());
                }
                if (putawayRuleSkuFilters.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !PutawayRuleSkuFilters.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _putawayRuleSkuFilters.Add(noGiven, new List<putaway_rule_sku_filter>());
                    }
                }
            }
        }
        /// <summary>
        /// Sort rows are cached per putaway rule; a rule without sort rows gets an empty list so
        /// the getter's indexer finds it.
        /// </summary>
        public void AddPutawayRuleSorts(string[] putawayRuleIds)
        {
            var newRuleIds = putawayRuleIds.Where(n => !PutawayRuleSorts.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var _baseService = _unity.Resolve<CrudRepositoryBase>();
                var putawayRuleSorts = _baseService.GetByIDs<putaway_rule_sort>(
                    n => n.PUTAWAY_RULE_ID,
                    newRuleIds.ToList()).GroupBy(n => n.PUTAWAY_RULE_ID).ToArray();
                foreach (var rule in putawayRuleSorts)
                {
                    _putawayRuleSorts.Add(rule.Key, rule.ToList());
                }
                if (putawayRuleSorts.Length != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !PutawayRuleSorts.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _putawayRuleSorts.Add(noGiven, new List<putaway_rule_sort>());
                    }
                }
            }
        }

        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="palletizedRuleId">栈板化规则ID</param>
        /// <returns>栈板化规则信息</returns>
        public palletized_rule GetPalletizedRule(string palletizedRuleId)
        {
            // Indexes directly after loading because AddRules stores null for an id with no row,
            // so an unknown id returns null rather than throwing, and it is not queried again.
            if (!_palletizedRule.ContainsKey(palletizedRuleId))
            {
                // The same property is passed twice: once as an expression for the database query
                // and once as a delegate that keys the returned rows.
                AddRules(_palletizedRule, n => n.PALLETIZED_RULE_ID, n => n.PALLETIZED_RULE_ID, new string[] { palletizedRuleId });
            }
            return _palletizedRule[palletizedRuleId];
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="countDiffRuleId">盘点差异处理规则ID</param>
        /// <returns>盘点差异处理规则信息</returns>
        public inv_count_difference_rule GetCountDiffRule(string countDiffRuleId)
        {
            if (!_countDiffRule.ContainsKey(countDiffRuleId))
            {
                // Loads only active difference rules; GetCountDiffRule returns null both for a key
                // stored with a null value and for a key that is absent.
                AddCountDiffRule(new string[] { countDiffRuleId });
            }
            if (_countDiffRule.ContainsKey(countDiffRuleId))
            {
                return _countDiffRule[countDiffRuleId];
            }
            return null;
        }
        /// <summary>
        /// Loads active count-difference rules for uncached ids; reading Result blocks the caller
        /// until the async query completes, so the method behaves synchronously.
        /// </summary>
        public void AddCountDiffRule(string[] countDiffRuleIds)
        {
            var newRuleIds = countDiffRuleIds.Where(n => !_countDiffRule.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var countDiffRules = _unity.Resolve<CrudRepositoryBase>()
                    .GetByQueryAsync<inv_count_difference_rule>(n => newRuleIds.Contains(n.INVCOUNT_DIFF_RULE_ID) && n.IS_ACTIVE == "Y", true);
                foreach (var rule in countDiffRules.Result)
                {
                    _countDiffRule.Add(rule.INVCOUNT_DIFF_RULE_ID, rule);
                }
                if (_countDiffRule.Count != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !_countDiffRule.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        // A null value marks the id as looked up and not found, so
                        // GetCountDiffRule returns null without a new query.
                        _countDiffRule.Add(noGiven, null);
                    }
                }
            }
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="countRuleId">盘点作业规则ID</param>
        /// <returns>盘点作业规则信息</returns>
        public inv_count_rule GetCountRule(string countRuleId)
        {
            if (!CountRule.ContainsKey(countRuleId))
            {
                // Loads through AddCountRule, which keeps only active count rules, and returns
                // null when no entry was stored.
                AddCountRule(new string[] { countRuleId });
            }
            if (CountRule.ContainsKey(countRuleId))
            {
                return CountRule[countRuleId];
            }
            return null;
        }
        /// <summary>
        /// Same pattern as AddCountDiffRule for count rules: active rows only, a blocking wait on
        /// the async query, and null values for ids recorded as missing.
        /// </summary>
        public void AddCountRule(string[] countRuleIds)
        {
            var newRuleIds = countRuleIds.Where(n => !CountRule.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var countRules = _unity.Resolve<CrudRepositoryBase>()
                    .GetByQueryAsync<inv_count_rule>(n => newRuleIds.Contains(n.INVCOUNT_RULE_ID) && n.IS_ACTIVE == "Y", true);
                foreach (var rule in countRules.Result)
                {
                    _countRule.Add(rule.INVCOUNT_RULE_ID, rule);
                }
                if (_countRule.Count != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !_countRule.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _countRule.Add(noGiven, null);
                    }
                }
            }
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="countRuleId">盘点作业规则ID</param>
        /// <returns>盘点作业规则明细信息</returns>
        public List<inv_count_rule_detail> GetCountRuleDetails(string countRuleId)
        {
            // Unlike most detail getters, this one returns null rather than an empty list for a
            // rule without details, because the loader's placeholder value is null.
            if (!CountRuleDetails.ContainsKey(countRuleId))
            {
                AddCountRuleDetail(new string[] { countRuleId });
            }
            if (CountRuleDetails.ContainsKey(countRuleId))
            {
                return CountRuleDetails[countRuleId];
            }
            return null;
        }
        /// <summary>
        /// Loads count rule details for uncached ids with one blocking query, then groups them by
        /// INVCOUNT_RULE_ID into per-rule lists.
        /// </summary>
        public void AddCountRuleDetail(string[] countRuleIds)
        {
            var newRuleIds = countRuleIds.Where(n => !CountRuleDetails.ContainsKey(n)).ToArray();
            if (newRuleIds.Length > 0)
            {
                var countRuleDetails = _unity.Resolve<CrudRepositoryBase>()
                    .GetByQueryAsync<inv_count_rule_detail>(n => newRuleIds.Contains(n.INVCOUNT_RULE_ID), true);
                foreach (var rule in countRuleDetails.Result.GroupBy(g => g.INVCOUNT_RULE_ID))
                {
                    _countRuleDetails.Add(rule.Key, rule.ToList());
                }
                if (_countRuleDetails.Count != newRuleIds.Length)
                {
                    var noGivens = newRuleIds.Where(n => !_countRuleDetails.ContainsKey(n)).Distinct().ToArray();
                    foreach (var noGiven in noGivens)
                    {
                        _countRuleDetails.Add(noGiven, null);
                    }
                }
            }
        }
        /// <summary>
        /// 获取
        /// </summary>
        /// <param name="preAllocateRuleId">订单-预分配规则ID</param>
        /// <returns>订单-预分配规则信息</returns>
        public preallocate_rule GetPreAllocateRule(string preAllocateRuleId)
        {
            // Indexes directly because AddRules stores null for ids with no row, so an unknown
            // pre-allocate rule id returns null.
            if (!_preAllocateRule.ContainsKey(preAllocateRuleId))
            {
                AddRules(_preAllocateRule, n => n.PREALLOCATE_RULE_ID, n => n.PREALLOCATE_RULE_ID, new string[] { preAllocateRuleId });
            }
            return _preAllocateRule[preAllocateRuleId];
        }
        /// <summary>
        /// Single-record loader shared by the palletized, pre-allocate and putaway strategy caches.
        /// It filters the uncached ids, fetches them with one GetByIDs call on
        /// CrudRepository&lt;T&gt;, keys the results with getKey, and stores null for each
        /// requested id that had no row.
        /// </summary>
        public void AddRules<T>(Dictionary<string, T> allRules, System.Linq.Expressions.Expression<Func<T, string>> propertyExp, Func<T, string> getKey, string[] ruleIds) where T : class, new()
        {
            var newRuleIds = new List<string>();
            foreach (string item in ruleIds)
            {
                if (!allRules.ContainsKey(item))
                {
                    newRuleIds.Add(item);
                }
            }
            if (newRuleIds.Count > 0)
            {
                // ToDictionary needs distinct keys among the returned rows, and getKey must yield
                // the same id the query matched on, because those keys decide which requested ids
                // count as found.
                var ruleDic = _unity.Resolve<CrudRepository<T>>().GetByIDs(
                    propertyExp,
                    newRuleIds).ToDictionary(n => getKey(n), n => n);

                foreach (var rule in ruleDic)
                {
                    allRules.Add(rule.Key, rule.Value);
                }
                // Runs only when fewer rows came back than ids were requested. Except yields
                // distinct ids, so requesting {A, A, B} with only A found gives 3 > 1 and adds
                // null once, for B.
                if (newRuleIds.Count > ruleDic.Count)
                {
                    var noGivens = newRuleIds.Except(ruleDic.Keys);
                    foreach (var noGiven in noGivens)
                    {
                        allRules.Add(noGiven, null);
                    }
                }
            }
        }
        /// <summary>
        /// 获取上架策略
        /// </summary>
        /// <param name="stagegyId">上架策略ID</param>
        /// <returns>上架策略信息</returns>
        public putaway_strategy GetPutawayStrategy(string stagegyId)
        {
            // Indexes directly because AddRules leaves an entry for every requested id, with null
            // for a strategy id that has no row.
            if (!_putawayStrategies.ContainsKey(stagegyId))
            {
                AddRules(_putawayStrategies, n => n.PUTAWAY_STRATEGY_ID, n => n.PUTAWAY_STRATEGY_ID, new string[] { stagegyId });
            }
            return _putawayStrategies[stagegyId];
        }
    }
}
