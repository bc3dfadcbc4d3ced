/*
 * Makes repeated GetInvs calls hand back the same vinventory object for the same stock entry,
 * matched by the used-stock service's GetUniqueKey. Changes made to a row through one call are
 * therefore still seen when a later query returns that entry again. The map lasts as long as the
 * decorator, and the first object seen for a key is kept.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.TempUsed;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// 保持同一个库存条目的引用
    /// </summary>
    public class AllocationRuleInvProvideKeepSameInvReferenceDecorator : AllocationRuleInvProvideDecorator
    {
        private InvUsedService invUsedService;
        private Dictionary<string, vinventory> allInvs;
        public AllocationRuleInvProvideKeepSameInvReferenceDecorator(InvUsedService invUsedService)
        {
            this.invUsedService = invUsedService;
            allInvs = new Dictionary<string, vinventory>();
        }
        public override List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            var vinvs = provide.GetInvs(detail, skuIds);
            if (vinvs.Count == 0)
            {
                return vinvs;
            }
            for (int i = 0; i < vinvs.Count; i++)
            {
                var inv = vinvs[i];
                var key = invUsedService.GetUniqueKey(inv);
                if (allInvs.ContainsKey(key))
                {
                    // The earlier object replaces the freshly queried row, so its fields keep
                    // their earlier values rather than those the new query returned.
                    vinvs[i] = allInvs[key];
                }
                else
                {
                    allInvs.Add(key, inv);
                }
            }
            return vinvs;
        }
    }
}
