/*
 * Orders the rows that have a passage round-robin across passages, taking one row per passage in
 * ascending passage order. It starts after the last passage id held in the shared allocate data.
 * Rows without a passage follow afterwards in their input order.
 */
using Quantum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Inv;
using SCM.WMS7.Service.Inv.SummaryInv;
using SCM.WMS7.Service.Outbound.AllocateNew.Rule.DTO;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SCM.WMS7.Service.Outbound.AllocateNew.Rule.ComponentProcessor.AllocateComponent.Sort
{
    public class PassageCycleByIdStrategy : PassageCycleBaseStrategy
    {
        public PassageCycleByIdStrategy(CacheLocationData locationData, AllocateShareData shareData, ISummaryInvProcessor summaryInvProcessor) : base(locationData, shareData, summaryInvProcessor)
        { }

        protected override List<vinventory> Cycle(List<vinventory> invs)
        {
            var newInv = new List<vinventory>();
            // Passage rows are cycled first and passage-less rows appended after them, so the
            // output holds every input row exactly once.
            newInv.AddRange(CalcCycle(invs.Where(n => HasPassageId(n.LOC)).ToList(), ShareData.PassageProvide.Get()));
            newInv.AddRange(invs.Where(n => !HasPassageId(n.LOC)).ToList());
            return newInv;
        }

        protected List<vinventory> CalcCycle(List<vinventory> invs, decimal lastPassageId)
        {
            // An empty list also comes back empty: the grouping is empty and the outer loop never
            // runs.
            if (invs.Count == 1)
            {
                return invs;
            }

            // Within each passage the rows keep their input order, so each passage hands out its
            // first remaining row.
            Dictionary<decimal, List<vinventory>> passInvMapping = invs.GroupBy(n => GetPassageId(n.LOC)).ToDictionary(n => n.Key, n => n.ToList());
            // 排序
            var passageIds = passInvMapping.Keys.ToList();
            Sort(passageIds);
            var startIdx = GetStartIndex(passageIds, lastPassageId);

            // 轮流取出库存
            var newInvs = new List<vinventory>();
            // Example: passage 1 holds [a,b], 2 holds [c], 3 holds [d], and the last id is 1; the
            // start index is 1, so the output is c, d, a, b.
            while (newInvs.Count < invs.Count) {
                vinventory inv = null;
                // Skips passages already emptied and wraps past the end. It always finds a row,
                // because the outer loop runs only while rows remain.
                while (inv == null) {
                    if (startIdx == passageIds.Count) {
                        startIdx = 0;
                    }

                    decimal cur = passageIds[startIdx];
                    List<vinventory> curInvs = passInvMapping[cur];
                    startIdx++;

                    // 当前巷道有库存
                    if (curInvs.Count > 0) {
                        // 取出一条
                        inv = curInvs.First();
                        // Removes the row from the grouped list only, not from the caller's list.
                        curInvs.Remove(inv);
                        break;
                    }
                }

                newInvs.Add(inv);
            }

            return newInvs;
        }
    }
}
