/*
 * Matches distribution lines to receipt history records by LPN. GetDistributeGroup batches the
 * lines, either one batch per customer or one per line, and returns them largest total first. For
 * each batch, MatchHistories totals the history quantity per LPN and picks the smallest LPN that
 * covers the batch alone, or else drains the largest LPN and repeats. Within a chosen LPN, the
 * quantity is spread over its records in list order and returned as a record-to-quantity map.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    /// <summary>
    /// 捆绑后按LPN匹配策略
    /// </summary>
    public class DistributeOnlyStrategyByLpn : DistributeOnlyStrategyAbstract
    {
        /// <summary>
        /// When true, lines sharing a CUSTOMER_ID form one batch matched against their summed
        /// quantity.
        /// </summary>
        private bool GroupByCustomer { get; set; }

        public DistributeOnlyStrategyByLpn(bool groupByCustomer)
        {
            GroupByCustomer = groupByCustomer;
        }

        protected override IEnumerable<List<DTO.Query.DistributeDetailQueryDTO>> GetDistributeGroup()
        {
            Dictionary<List<DTO.Query.DistributeDetailQueryDTO>, decimal> dis = null;
            if (GroupByCustomer)
            {
                dis = Distributes.GroupBy(n => n.CUSTOMER_ID)
                    .ToDictionary(n => n.ToList(), n => n.Sum(m => m.DISTRIBUTE_QTY));
            }
            else
            {
                // Each key is a new list instance, so lines with equal quantities never collide as
                // dictionary keys.
                dis = Distributes.ToDictionary(n => new List<DTO.Query.DistributeDetailQueryDTO> { n }, n => n.DISTRIBUTE_QTY);
            }

            // Batches come back largest total first; totals 5, 12 and 8 are returned as 12, 8, 5.
            return dis.OrderByDescending(n => n.Value).Select(n => n.Key).ToList();
        }

        protected override Dictionary<receipt_detail_history, decimal> MatchHistories(List<DTO.Query.DistributeDetailQueryDTO> distributes)
        {
            var ret = new Dictionary<receipt_detail_history, decimal>();
            // The batch is matched as one quantity, so lines inside a customer group are not
            // matched separately.
            var distributeQty = distributes.Sum(n => n.DISTRIBUTE_QTY);
            if (Histories.Count == 0)
            {
                return ret;
            }

            // Histories maps each record to its quantity; grouping by LPN_ID lets each LPN be
            // judged by its total.
            var groupHistories = Histories.GroupBy(n => n.Key.LPN_ID);
            var lpnQtyMap = new Dictionary<string, decimal>();
            var lpnHistoryMap = new Dictionary<string, List<receipt_detail_history>>();
            foreach (var i in groupHistories)
            {
                lpnQtyMap.Add(i.Key, i.Sum(n => n.Value));
                lpnHistoryMap.Add(i.Key, i.Select(n => n.Key).ToList());
            }

            MatchHistories(ret, distributeQty, lpnQtyMap, lpnHistoryMap);
            return ret;
        }

        private void MatchHistories(Dictionary<receipt_detail_history, decimal> ret,
            decimal distributeQty,
            Dictionary<string, decimal> lpnQtyMap,
            Dictionary<string, List<receipt_detail_history>> lpnHistoryMap)
        {

            Dictionary<string, decimal> matchLpns = new Dictionary<string, decimal>();
            // True holds LPNs whose balance alone covers the remaining quantity. False holds the
            // rest.
            var grouplpn = lpnQtyMap.GroupBy(n => n.Value >= distributeQty)
                .ToDictionary(n => n.Key, n => n.ToList());

            // Need 15 with A=4, B=7: neither covers, so B is drained, leaving 8; the next pass
            // drains A and stops with 4 unmatched.
            if (grouplpn.ContainsKey(true))
            {
                //数量大或者相等的
                matchLpns = MatchOneHistories(grouplpn[true], distributeQty, true);
            }
            else
            {
                //使用多个LPN能凑齐
                matchLpns = MatchOneHistories(grouplpn[false], distributeQty, false);
            }

            foreach (var matchOneLpn in matchLpns)
            {

                var lpnhistory = lpnHistoryMap[matchOneLpn.Key];
                var needMatchAllQty = matchOneLpn.Value;

                // A share of 6 over records of 3 and 5 gives 3 and 3; records after the share runs
                // out are still added with 0.
                foreach (var h in lpnhistory)
                {
                    decimal matchQty = 0;
                    var historyQty = Histories[h];
                    if (needMatchAllQty > historyQty)
                    {
                        matchQty = historyQty;
                        needMatchAllQty -= historyQty;
                    }
                    else
                    {
                        matchQty = needMatchAllQty;
                        needMatchAllQty = 0;
                    }
                    ret.Add(h, matchQty);
                }
                // A drained LPN drops to 0, so the guard below ends recursion once every balance
                // is spent.
                lpnQtyMap[matchOneLpn.Key] -= matchOneLpn.Value;
                distributeQty -= matchOneLpn.Value;
            }

            // Recurses until the quantity is met or no LPN balance remains. Each pass takes either
            // one covering LPN or the single largest one.
            if (distributeQty > 0 && lpnQtyMap.Any(n => n.Value > 0))
            {
                MatchHistories(ret, distributeQty, lpnQtyMap, lpnHistoryMap);
            }
        }


        private Dictionary<string, decimal> MatchOneHistories(List<KeyValuePair<string, decimal>> list, decimal distributeQty, bool isMatchQty)
        {
            IOrderedEnumerable<KeyValuePair<string, decimal>> res = null;

            decimal qty = 0;
            if (isMatchQty)
            {
                // Ascending order picks the smallest covering LPN, which leaves larger LPNs
                // untouched.
                res = list.OrderBy(n => n.Value);
                qty = distributeQty;
            }
            else
            {
                // With no covering LPN, the largest one is taken for its whole balance.
                res = list.OrderByDescending(n => n.Value);
                qty = res.First().Value;
            }
            return new Dictionary<string, decimal>
            {
                {res.First().Key,qty }
            };
        }
    }
}
