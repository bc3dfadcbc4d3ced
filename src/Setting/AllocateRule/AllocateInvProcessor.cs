using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Setting.AllocateRule
{
    /// <summary>
    /// Allocates inventory rows to the quantity of one SKU by an allocation rule line: the rows the rule can
    /// use, in the order of the allocation strategy, in whole packs of the rule's package level, whole
    /// LPN / case for a whole-package rule, else by piece. What it allocated stays in <see cref="SurplusQty"/>
    /// (what is left) and, with <see cref="AllocateInvOptions.RecordAllocatedInv"/>, per inventory row.
    /// </summary>
    public class AllocateInvProcessor
    {
        private readonly IWmsWorkContext unity;
        private string ownerId;
        private string skuId;
        private sku skuModel;
        private string[] recordInvFields;
        private v_shipping_detail_list orderDetail;
        private allocate_strategy strategy;
        private decimal strategyQty;
        private List<location> locations;
        private readonly Dictionary<object, decimal> recordedQtys = new Dictionary<object, decimal>();

        public AllocateInvProcessor(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        /// <summary>The options of the allocation (set with <see cref="SetOptions"/>).</summary>
        public AllocateInvOptions Options { get; private set; } = new AllocateInvOptions();

        /// <summary>What is left of the quantity of the last <see cref="AllocateInv"/>.</summary>
        public decimal SurplusQty { get; private set; }

        /// <summary>The SKU (and its owner) whose inventory is allocated.</summary>
        public void SetSku(string ownerId, string skuId)
        {
            if (this.ownerId != ownerId || this.skuId != skuId)
            {
                skuModel = null;
            }
            this.ownerId = ownerId;
            this.skuId = skuId;
        }

        public void SetOptions(AllocateInvOptions options)
        {
            Options = options ?? new AllocateInvOptions();
        }

        /// <summary>The fields that tell one inventory row from another when allocations are recorded.</summary>
        public void SetRecordInvFields(string[] fields)
        {
            recordInvFields = fields;
        }

        /// <summary>The order line the allocation is for.</summary>
        public void SetShippingOrder(v_shipping_list order, v_shipping_detail_list detail)
        {
            this.orderDetail = detail;
        }

        /// <summary>The allocation strategy that orders the rows, and the quantity its order may refer to (@ALLOCATEDQTY).</summary>
        public void SetAllocateStrategy(allocate_strategy strategy, decimal qty)
        {
            this.strategy = strategy;
            this.strategyQty = qty;
        }

        /// <summary>Same as <see cref="SetAllocateStrategy(allocate_strategy, decimal)"/> for the strategy with the id (none when blank).</summary>
        public void SetAllocateStrategy(string allocateStrategyId, decimal qty)
        {
            SetAllocateStrategy(string.IsNullOrEmpty(allocateStrategyId) ? null : global::SCM.WMS7.Service.Common.CacheMethod.GetAllocateStrategy(allocateStrategyId, unity), qty);
        }

        /// <summary>The (active) locations of the rows; rows in other locations are not allocated.</summary>
        public void SetLocation(List<location> locations)
        {
            this.locations = locations;
        }

        /// <summary>
        /// Whether the rule line can allocate the quantity: it is active, the quantity is above zero and, for a
        /// rule of a package level above the piece, it holds at least one pack of that level.
        /// </summary>
        public bool IsValid(allocate_rule_detail rule, decimal surplusQty)
        {
            if (rule == null || rule.IS_ACTIVE == "N" || surplusQty <= decimal.Zero)
            {
                return false;
            }
            var packQty = GetPackQty(rule);
            return packQty <= decimal.Zero || surplusQty >= packQty;
        }

        /// <summary>
        /// The rows the rule line can allocate: available quantity above zero, in one of the locations set
        /// with <see cref="SetLocation"/> (when set), on an LPN or case for a whole-package rule.
        /// </summary>
        public List<vinventory> FilterInv(allocate_rule_detail rule, List<vinventory> invs, decimal qty)
        {
            if (invs == null)
            {
                return new List<vinventory>();
            }
            var locIds = locations == null ? null : new HashSet<string>(locations.Select(l => l.LOC));
            return invs.Where(inv => GetAvailableQty(inv) > decimal.Zero
                                     && (locIds == null || locIds.Contains(inv.LOC))
                                     && (rule?.IS_WHOLE_PACKAGE != "Y" || !string.IsNullOrEmpty(inv.LPN_ID) || !string.IsNullOrEmpty(inv.CASE_ID)))
                       .ToList();
        }

        /// <summary>The rows in the order of the strategy set with <see cref="SetAllocateStrategy(allocate_strategy, decimal)"/> (unchanged without one).</summary>
        public List<vinventory> CustomizedProcessInv(List<vinventory> invs)
        {
            if (invs == null || strategy == null || string.IsNullOrWhiteSpace(strategy.ORDER_BY))
            {
                return invs;
            }
            IOrderedEnumerable<vinventory> ordered = null;
            foreach (var term in strategy.ORDER_BY.Replace("@ALLOCATEDQTY", strategyQty.ToString(System.Globalization.CultureInfo.InvariantCulture)).Split(','))
            {
                var parts = term.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    continue;
                }
                var property = typeof(vinventory).GetProperty(parts[0].Split('.').Last(), BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property == null)
                {
                    continue;
                }
                var desc = parts.Length > 1 && parts[1].Equals("DESC", StringComparison.OrdinalIgnoreCase);
                Func<vinventory, object> key = inv => property.GetValue(inv);
                ordered = ordered == null
                    ? (desc ? invs.OrderByDescending(key) : invs.OrderBy(key))
                    : (desc ? ordered.ThenByDescending(key) : ordered.ThenBy(key));
            }
            return ordered?.ToList() ?? invs;
        }

        /// <summary>
        /// Allocates <paramref name="qty"/> from the rows the rule line can use (<see cref="FilterInv"/>), in the
        /// strategy's order when <paramref name="sortByStrategy"/>: whole LPN / case rows for a whole-package rule
        /// (a row above the quantity plus the rule's allowed difference is passed over), whole packs of the rule's
        /// package level, else pieces. Leaves what could not be allocated in <see cref="SurplusQty"/>.
        /// </summary>
        public List<AllocateInvData> AllocateInv(allocate_rule_detail rule, List<vinventory> invs, decimal qty, bool sortByStrategy = false)
        {
            SurplusQty = qty;
            var result = new List<AllocateInvData>();
            var candidates = FilterInv(rule, invs, qty);
            if (sortByStrategy)
            {
                candidates = CustomizedProcessInv(candidates);
            }
            var pack = GetPack(rule);
            var packQty = pack?.PACK_QTY ?? decimal.Zero;
            foreach (var inv in candidates)
            {
                if (SurplusQty <= decimal.Zero)
                {
                    break;
                }
                var available = GetAvailableQty(inv);
                decimal allocQty;
                if (rule?.IS_WHOLE_PACKAGE == "Y")
                {
                    if (available > SurplusQty + rule.ALLOCATE_DIFF_QTY)
                    {
                        continue;
                    }
                    allocQty = available;
                }
                else if (packQty > decimal.Zero)
                {
                    allocQty = Math.Min(Math.Floor(available / packQty), Math.Floor(SurplusQty / packQty)) * packQty;
                }
                else
                {
                    allocQty = Math.Min(available, SurplusQty);
                }
                if (allocQty <= decimal.Zero)
                {
                    continue;
                }
                result.Add(new AllocateInvData
                {
                    Inv = inv,
                    AllocatedQty = allocQty,
                    PackDetail = pack,
                    WholeCaseFlag = rule?.IS_WHOLE_PACKAGE == "Y" ? "Y" : "N",
                    Rule = rule
                });
                SurplusQty = Math.Max(decimal.Zero, SurplusQty - allocQty);
                if (Options.RecordAllocatedInv)
                {
                    var key = GetRecordKey(inv);
                    recordedQtys[key] = (recordedQtys.TryGetValue(key, out var recorded) ? recorded : decimal.Zero) + allocQty;
                }
            }
            return result;
        }

        /// <summary>The row's available quantity less what this processor recorded as allocated from it.</summary>
        public decimal? RecalcInvAvailableQty(vinventory inv)
        {
            if (inv == null)
            {
                return null;
            }
            return recordedQtys.TryGetValue(GetRecordKey(inv), out var recorded)
                ? inv.AVAILABLE_QTY.GetValueOrDefault() - recorded
                : inv.AVAILABLE_QTY;
        }

        /// <summary>What can be allocated from the row: as it stands when the caller keeps availability itself, else less the recorded allocations.</summary>
        private decimal GetAvailableQty(vinventory inv)
        {
            return Options.IsKeepInvAvailableQty ? inv.AVAILABLE_QTY.GetValueOrDefault() : RecalcInvAvailableQty(inv).GetValueOrDefault();
        }

        private object GetRecordKey(vinventory inv)
        {
            if (recordInvFields == null || recordInvFields.Length == 0)
            {
                return inv;
            }
            return string.Join("\u0001", recordInvFields.Select(f => typeof(vinventory).GetProperty(f)?.GetValue(inv)?.ToString()));
        }

        /// <summary>The pack of the rule's package level (none for the piece level "1" or no rule).</summary>
        private pack_detail GetPack(allocate_rule_detail rule)
        {
            if (rule == null || string.IsNullOrEmpty(rule.PACKAGE_LEVEL_SC) || rule.PACKAGE_LEVEL_SC == "1")
            {
                return null;
            }
            return global::SCM.WMS7.Service.Common.CacheMethod.GetPackDetail(GetPackId(), rule.PACKAGE_LEVEL_SC, unity);
        }

        private decimal GetPackQty(allocate_rule_detail rule)
        {
            return GetPack(rule)?.PACK_QTY ?? decimal.Zero;
        }

        /// <summary>The pack of the allocation: the options', else the order line's, else the SKU's.</summary>
        private string GetPackId()
        {
            if (!string.IsNullOrEmpty(Options.PackId))
            {
                return Options.PackId;
            }
            if (!string.IsNullOrEmpty(orderDetail?.PACK_ID))
            {
                return orderDetail.PACK_ID;
            }
            if (skuModel == null && !string.IsNullOrEmpty(skuId))
            {
                skuModel = global::SCM.WMS7.Service.Common.CacheMethod.GetSku(ownerId, skuId, unity);
            }
            return skuModel?.PACK_ID;
        }
    }
}
