/*
 * Shared base for strategies that reorder or filter inventory rows by aisle under an allocation
 * rule. The constructor resolves the repository from the work context. Init stores the rule and
 * clears the cached aisle filter, so a reused instance recomputes it for the new rule.
 * RulePassages lazily builds the allowed aisle list from the rule. GetInvPassageDic finds each
 * row's aisle, through the LPN's pallet position in gray box mode or through the row's own
 * location otherwise.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.AllocateLocGroup
{
    public abstract partial class AllocateLocGroupBase : IAllocateLocGroup
    {
        protected IWmsWorkContext unity;
        protected CrudRepositoryBase repo;
        protected allocate_rule_detail rule;

        protected AllocateLocGroupBase(IWmsWorkContext unity)
        {
            this.unity = unity;
            this.repo = unity.Resolve<CrudRepositoryBase>();
        }
        /// <summary>
        /// Null means either not yet computed or no aisle restriction. Because GetRulePassages can
        /// return null, an unrestricted rule is re-evaluated on every access.
        /// </summary>
        private List<int> rulePassages;

        public abstract IEnumerable<vinventory> GenerateInvs(IEnumerable<vinventory> invs);

        public void Init(allocate_rule_detail rule)
        {
            this.rule = rule;
            rulePassages = null;
        }

        protected List<int> RulePassages
        {
            get
            {
                if (rulePassages == null)
                {
                    rulePassages = GetRulePassages();
                }
                return rulePassages;
            }
        }

        /// <summary>
        /// Without PASSAGE or PASSAGE_STATUS the result is null, meaning no restriction. An empty
        /// list instead means no aisle is allowed. Example: PASSAGE "1,3,4" with a status list that
        /// aisle 3's passage record does not match gives [1,4].
        /// </summary>
        private List<int> GetRulePassages()
        {
            List<decimal> passages = null;
            if (!string.IsNullOrEmpty(rule?.PASSAGE))
            {
                passages = rule.PASSAGE.Split(",").Select(x => x.ToDecimal()).ToList();
            }
            if (!string.IsNullOrEmpty(rule?.PASSAGE_STATUS))
            {
                var status = rule.PASSAGE_STATUS.Split(",").ToList();
                // Status alone selects every passage record with a listed status. Combined with
                // PASSAGE, it narrows the listed ids.
                IQueryable<passage> Qpassage = repo.GetQueryableByQuery<passage>(x => status.Contains(x.STATUS), false);
                if (passages != null)
                {
                    Qpassage = Qpassage.Where(x => passages.Contains(x.PASSAGE_ID));
                }
                passages = Qpassage.Select(x => x.PASSAGE_ID).ToList();
            }
            return passages?.Select(x => x.ToIntNum()).ToList();
        }

        /// <summary>
        /// Rows are left out when their location has no positive aisle, or in gray box mode when
        /// their LPN has no pallet position. The same row object must not appear twice, since Add
        /// would throw.
        /// </summary>
        protected Dictionary<vinventory, decimal> GetInvPassageDic(IEnumerable<vinventory> invs)
        {
            var result = new Dictionary<vinventory, decimal>();
            if (CommonMethod.IsGrayBoxMode(unity))
            {
                var lpnIds = invs.Select(x => x.LPN_ID).Distinct();
                // Maps each LPN to its pallet position, and only LPNs that have one are included.
                var listLocLpn = repo.GetQueryableByQuery<lpn>(x => lpnIds.Contains(x.LPN_ID) && !string.IsNullOrEmpty(x.PALLET_POSITION)).Select(x => new { x.LPN_ID, x.PALLET_POSITION}).ToList().ToDictionary(x => x.LPN_ID, x => x.PALLET_POSITION);
                var locs = listLocLpn.Values.ToList();
                var listLocPassage = repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.PASSAGE > 0).Select(x => new { x.LOC, x.PASSAGE}).ToList().ToDictionary(x => x.LOC, x => x.PASSAGE.Value);
                foreach (var item in invs)
                {
                    // A row whose LPN was not found gets a null location and is skipped.
                    var loc = listLocLpn.ContainsKey(item.LPN_ID)? listLocLpn[item.LPN_ID]:null;
                    if (!string.IsNullOrWhiteSpace(loc)&& listLocPassage.ContainsKey(loc))
                    {
                        result.Add(item, listLocPassage[loc]);
                    }
                    
                }
                return result;
            }
            else
            {
                // Outside gray box mode, the row's own LOC is looked up directly.
                var locs = invs.Select(x => x.LOC).Distinct();
                var listLocPassage = repo.GetQueryableByQuery<location>(x => locs.Contains(x.LOC) && x.PASSAGE > 0).Select(x => new { x.LOC, x.PASSAGE}).ToList().ToDictionary(x => x.LOC, x => x.PASSAGE.Value);
                foreach (var item in invs)
                {
                    if (listLocPassage.ContainsKey(item.LOC))
                    {
                        result.Add(item, listLocPassage[item.LOC]);
                    }
                }
                return result;
            }
        }

    }
}
