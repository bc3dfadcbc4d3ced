/*
 * Splits by customer and LPN. Distribute rows are grouped per customer and ordered by the
 * customer's distribute sequence. Each group's total quantity is then filled from histories taken
 * LPN by LPN in LPN id order, and within an LPN by LOT_ATTR04 as parsed by CommonMethod.TryParse.
 * The LPN map is built once and shared across groups; ReduceHistoryReceivedQty drops fully used
 * histories and emptied LPNs from it, so later groups see only what remains.
 */
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy.TBrarito
{
    /// <summary>
    /// 按LPN拆方策略
    /// </summary>
    public class DistributeOnlyStrategyByLpn : DistributeOnlyStrategyAbstract
    {
        private List<customer> customers;

        private List<Tuple<string, List<receipt_detail_history>>> lpnReceivedMap;

        /// <summary>
        /// 按先进先出排序的可拆方LPN
        /// </summary>
        private List<Tuple<string, List<receipt_detail_history>>> LpnReceivedMap
        {
            get
            {
                // Built on first access from Histories; after that it changes only through the
                // removals in ReduceHistoryReceivedQty.
                if (lpnReceivedMap == null)
                {
                    lpnReceivedMap = Histories.GroupBy(n => n.Key.LPN_ID)
                                              .Select(n => new Tuple<string, List<receipt_detail_history>>(n.Key, n.Select(m => m.Key).OrderBy(m => CommonMethod.TryParse(m.LOT_ATTR04)).ToList()))
                                              .OrderBy(n => n.Item1)
                                              .ToList();
                }
                return lpnReceivedMap;
            }
        }

        public DistributeOnlyStrategyByLpn(List<customer> customers)
        {
            this.customers = customers;
        }

        protected override IEnumerable<List<DistributeDetailQueryDTO>> GetDistributeGroup()
        {
            var g = Distributes.GroupBy(n => n.CUSTOMER_ID).ToDictionary(n => n.ToList(), n => n.Sum(m => m.DISTRIBUTE_QTY));
            // Customers with no sequence sort last through int.MaxValue; a duplicate CUSTOMER_ID
            // in the customer list makes ToDictionary throw.
            var distributeSequenceMap = customers.ToDictionary(n => n.CUSTOMER_ID, n => n.DISTRIBUTE_SEQUENCE.HasValue ? (int)n.DISTRIBUTE_SEQUENCE : int.MaxValue);
            // Customers missing from the list also sort last, and ties are broken by customer id;
            // for example, sequence 1 "B" comes before sequence 2 "A", and unsequenced "C" comes
            // before unsequenced "D".
            return g.OrderBy(n => distributeSequenceMap.ContainsKey(n.Key.First().CUSTOMER_ID) ? distributeSequenceMap[n.Key.First().CUSTOMER_ID] : int.MaxValue).ThenBy(n => n.Key.First().CUSTOMER_ID).Select(n => n.Key).ToArray();
        }

        protected override Dictionary<receipt_detail_history, decimal> MatchHistories(List<DistributeDetailQueryDTO> distributes)
        {
            var ret = new Dictionary<receipt_detail_history, decimal>();
            if(LpnReceivedMap.Count == 0)
            {
                return ret;
            }
            // The group's total demand, reduced as histories are taken.
            var surplusReceivedQty = distributes.Sum(n => n.DISTRIBUTE_QTY);
            for (int i = 0; i < LpnReceivedMap.Count; i++)
            {
                foreach (var history in LpnReceivedMap[i].Item2)
                {
                    var receivedQty = Histories[history];
                    // Each history gives the smaller of its quantity and the remaining demand; for
                    // example, demand 10 with histories of 6 and 8 takes 6, then 4, and stops at
                    // zero.
                    if (surplusReceivedQty < receivedQty)
                    {
                        receivedQty = surplusReceivedQty;
                    }
                    ret.Add(history, receivedQty);
                    surplusReceivedQty -= receivedQty;
                    if (surplusReceivedQty == 0)
                    {
                        break;
                    }
                }
                // Leaves the LPN loop as well once demand is met. If every history is used first,
                // all are returned with their full quantities.
                if (surplusReceivedQty == 0)
                {
                    break;
                }
            }
            return ret;
        }

        protected override void ReduceHistoryReceivedQty(receipt_detail_history history, decimal surplusReceivedQty)
        {
            // Only a history whose remaining quantity reached zero is removed; a partly used one
            // stays available to the next group.
            if (surplusReceivedQty != 0)
            {
                return;
            }
            var item = LpnReceivedMap.FirstOrDefault(n => n.Item1 == history.LPN_ID);
            if(item == null)
            {
                return;
            }
            item.Item2.Remove(history);
            if(item.Item2.Count == 0)
            {
                LpnReceivedMap.Remove(item);
            }
        }
    }
}
