using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.DistributeStrategy;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The distribution (cross-dock) rule in use: RegisterRule loads a distribute_rule with its
    /// detail and relations and builds its strategy; CalcDistributeQty spreads a received or
    /// available quantity over the order lines by that strategy, priority group by priority group.
    /// </summary>
    public class DistributeRuleService
    {
        private readonly CrudRepositoryBase _repo;
        private List<distribute_rule_relation> _relations = new List<distribute_rule_relation>();
        private bool _distributeByUom;

        public DistributeRuleService(CrudRepositoryBase repo)
        {
            _repo = repo ?? throw new ArgumentNullException(nameof(repo));
        }

        /// <summary>The pack the last calculation used.</summary>
        public class PackInfo
        {
            public string PACK_ID { get; set; }
            public string PACK_LEVEL { get; set; }
            public decimal? PACK_QTY { get; set; }
            public string UOM_ID { get; set; }
        }

        public distribute_rule Rule { get; private set; }

        public distribute_rule_detail Detail { get; private set; }

        public DistributeStrategyAbstract Strategy { get; private set; }

        /// <summary>The customer that drew stock last (round-robin strategies start after it).</summary>
        public customer LastDistrbuteCustomer { get; private set; }

        /// <summary>True once a rule is registered.</summary>
        public bool IsRegisterSucceed => Rule != null;

        /// <summary>Whether lines may get more than they ordered (set by the caller or strategy).</summary>
        public bool IsExceedDistribute { get; set; }

        /// <summary>What the last calculation could not distribute.</summary>
        public decimal SuplusQty { get; private set; }

        public PackInfo UsedPackDetail { get; private set; } = new PackInfo { PACK_QTY = 1 };

        public void RegisterRule(string distributeRuleId)
        {
            if (string.IsNullOrEmpty(distributeRuleId))
            {
                Clear();
                return;
            }
            var rule = _repo.GetByQuery<distribute_rule>(n => n.DISTRIBUTE_RULE_ID == distributeRuleId, true, true).FirstOrDefault();
            if (rule == null)
            {
                Clear();
                return;
            }
            RegisterRuleModel(rule);
        }

        public void RegisterRuleModel(distribute_rule rule)
        {
            if (rule == null)
            {
                Clear();
                return;
            }
            Rule = rule;
            var id = rule.DISTRIBUTE_RULE_ID;
            Detail = _repo.GetByQuery<distribute_rule_detail>(n => n.DISTRIBUTE_RULE_ID == id, true, true).FirstOrDefault();
            _relations = _repo.GetByQuery<distribute_rule_relation>(n => n.DISTRIBUTE_RULE_ID == id, true, true).OrderBy(n => n.LINE_ID).ToList();
            Strategy = DistributeStrategyFactory.CreateInstance(this);
            Strategy?.SetSupportExceedDistribute(IsExceedDistribute);
        }

        /// <summary>Distribute in pack units (cases) instead of EA.</summary>
        public void SetDistributeByUom(bool distributeByUom)
        {
            _distributeByUom = distributeByUom;
        }

        public void SetLastDistrbuteCustomer(string customerId)
        {
            LastDistrbuteCustomer = string.IsNullOrEmpty(customerId)
                ? null
                : _repo.GetByQuery<customer>(n => n.CUSTOMER_ID == customerId, true, true).FirstOrDefault();
        }

        public List<customer> GetCustomers(List<string> customerIds)
        {
            if (customerIds == null || customerIds.Count == 0) return new List<customer>();
            var ids = customerIds.Distinct().ToList();
            return _repo.GetByQuery<customer>(n => ids.Contains(n.CUSTOMER_ID), true, true);
        }

        /// <summary>
        /// Reads the pack of the lines (the first line's PACK_ID) at <paramref name="packLevel"/>
        /// into UsedPackDetail; without such a level the pack counts in EA (quantity 1).
        /// </summary>
        public void GetPack(List<DistributeDetailQueryDTO> list, string packLevel)
        {
            var first = list?.FirstOrDefault(n => !string.IsNullOrEmpty(n.PACK_ID));
            UsedPackDetail = new PackInfo { PACK_ID = first?.PACK_ID, PACK_LEVEL = "1", PACK_QTY = 1, UOM_ID = first?.EA_UOM_ID ?? first?.UOM_ID };
            if (first == null) return;
            var packId = first.PACK_ID;
            var levels = _repo.GetByQuery<pack_detail>(n => n.PACK_ID == packId, true, true);
            var ea = levels.FirstOrDefault(n => n.PACK_LEVEL == "1");
            if (ea != null) UsedPackDetail.UOM_ID = ea.UOM_ID;
            var level = levels.FirstOrDefault(n => n.PACK_LEVEL == packLevel);
            if (_distributeByUom && level != null && level.PACK_QTY > 0)
            {
                UsedPackDetail = new PackInfo { PACK_ID = packId, PACK_LEVEL = level.PACK_LEVEL, PACK_QTY = level.PACK_QTY, UOM_ID = level.UOM_ID };
            }
        }

        /// <summary>
        /// Spreads <paramref name="totalQty"/> over the lines (sets DISTRIBUTE_QTY) by the rule's
        /// strategy, higher priority groups first; what is left is SuplusQty.
        /// </summary>
        public List<DistributeDetailQueryDTO> CalcDistributeQty(decimal totalQty, List<DistributeDetailQueryDTO> list, string packLevel)
        {
            if (list == null) return new List<DistributeDetailQueryDTO>();
            if (!IsRegisterSucceed || Strategy == null) throw new InvalidOperationException("No distribute rule is registered.");
            GetPack(list, packLevel);
            var packQty = UsedPackDetail.PACK_QTY.GetValueOrDefault() > 0 ? UsedPackDetail.PACK_QTY.Value : 1m;
            Strategy.SetSupportExceedDistribute(IsExceedDistribute);
            var sorted = Strategy.DefaultSort(list) ?? list;
            Strategy.SetSequence(sorted);
            var remaining = totalQty;
            if (Strategy.NeedGroupByPriority(sorted))
            {
                foreach (var group in sorted.GroupBy(n => n.Priority).OrderBy(g => g.Key))
                {
                    if (remaining <= 0) break;
                    remaining = Strategy.CalcDistributeQty(remaining, packQty, group.ToList());
                }
            }
            else
            {
                remaining = Strategy.CalcDistributeQty(remaining, packQty, sorted);
            }
            SuplusQty = remaining;
            return sorted;
        }

        /// <summary>
        /// Wave stock-up: spreads <paramref name="totalQty"/> over the lines in whole packs of
        /// <paramref name="packQty"/>, in list order, each line getting at most its open quantity
        /// (ORIGINAL_QTY - DISTRIBUTED_QTY) into DISTRIBUTE_QTY.
        /// </summary>
        public List<T> CalcWaveDistributeQty<T>(decimal totalQty, decimal packQty, List<T> list)
        {
            if (list == null) return new List<T>();
            var type = typeof(T);
            var original = type.GetProperty("ORIGINAL_QTY");
            var distributed = type.GetProperty("DISTRIBUTED_QTY");
            var target = type.GetProperty("DISTRIBUTE_QTY");
            if (original == null || target == null) throw new InvalidOperationException(type.Name + " has no ORIGINAL_QTY/DISTRIBUTE_QTY");
            var unit = packQty > 0 ? packQty : 1m;
            var remaining = totalQty;
            foreach (var line in list)
            {
                var open = ToDecimal(original.GetValue(line)) - (distributed == null ? 0 : ToDecimal(distributed.GetValue(line)));
                if (open < 0) open = 0;
                var give = Math.Min(open, Math.Floor(remaining / unit) * unit);
                SetDecimal(target, line, give);
                remaining -= give;
            }
            SuplusQty = remaining;
            return list;
        }

        /// <summary>Whether the rule links order lines to lines of <typeparamref name="T"/> (the inbound table).</summary>
        public bool HasRelation<T>()
        {
            var name = typeof(T).Name;
            return _relations.Any(r => string.Equals(r.INBOUND_TABLE, name, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(r.INBOUND_TABLE_FIELD) && !string.IsNullOrEmpty(r.OUTBOUND_TABLE_FIELD));
        }

        /// <summary>
        /// The column pairs (outbound field, inbound field) that must match between
        /// <paramref name="outboundTable"/> and the table of <paramref name="detail"/>.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> MapRelations(object detail, string outboundTable)
        {
            var inbound = detail?.GetType().Name;
            return _relations
                .Where(r => (inbound == null || string.Equals(r.INBOUND_TABLE, inbound, StringComparison.OrdinalIgnoreCase))
                    && string.Equals(r.OUTBOUND_TABLE, outboundTable, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(r.INBOUND_TABLE_FIELD) && !string.IsNullOrEmpty(r.OUTBOUND_TABLE_FIELD))
                .Select(r => new KeyValuePair<string, string>(r.OUTBOUND_TABLE_FIELD, r.INBOUND_TABLE_FIELD))
                .ToList();
        }

        private void Clear()
        {
            Rule = null;
            Detail = null;
            Strategy = null;
            _relations = new List<distribute_rule_relation>();
        }

        private static decimal ToDecimal(object value) => value == null ? 0m : Convert.ToDecimal(value);

        private static void SetDecimal(global::System.Reflection.PropertyInfo p, object target, decimal value)
        {
            var t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
            p.SetValue(target, Convert.ChangeType(value, t));
        }
    }
}
