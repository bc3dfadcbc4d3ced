/*
 * Wraps another provider's GetInvs and takes already-used stock off each returned row through the
 * used-stock service. Rows whose AVAILABLE_QTY is then zero or below are removed. The rows are
 * changed in place, and the inner provider's list is the one returned.
 */
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Inv.TempUsed;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Outbound.Inv
{
    /// <summary>
    /// 考虑库存预分配情况
    /// </summary>
    public class AllocationRuleInvProvideInvUsedDecorator : AllocationRuleInvProvideDecorator
    {
        private IInvUsedService invUsedService;
        public AllocationRuleInvProvideInvUsedDecorator(IInvUsedService invUsedService)
        {
            this.invUsedService = invUsedService;
        }
        public override List<vinventory> GetInvs(allocate_rule_detail detail, List<string> skuIds)
        {
            var vInvs = provide.GetInvs(detail, skuIds);
            if (vInvs.Count == 0)
            {
                return vInvs;
            }
            List<vinventory> usedupInvs = new List<vinventory>();
            for (int i = 0; i < vInvs.Count; i++)
            {
                invUsedService.Reduce(vInvs[i]);
                // Uses zero or below, so a row that Reduce takes past zero is also dropped.
                if (vInvs[i].AVAILABLE_QTY <= 0)
                {
                    usedupInvs.Add(vInvs[i]);
                }
            }
            if (usedupInvs.Count > 0)
            {
                vInvs.RemoveAll(n => usedupInvs.Contains(n));
            }
            return vInvs;
        }
    }
}
