/*
 * Pairs groups of distribution details with receipt history records and tracks how much received
 * quantity each history still has across the groups. BuildDistributeGroup stores both inputs, asks
 * the subclass for groups through GetDistributeGroup, and asks MatchHistories how much each
 * history gives to a group. It then subtracts that amount from the history's remaining balance and
 * drops the history once nothing is left, so later groups only see stock that is still unused.
 * ReduceHistoryReceivedQty is a hook run after each subtraction.
 */
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.DistributeOnlyStrategy
{
    public abstract class DistributeOnlyStrategyAbstract: IDistributeOnlyStrategy
    {
        protected List<DistributeDetailQueryDTO> Distributes { get; private set; }
        /// <summary>
        /// Starts at each history's RECEIVED_QTY and shrinks as groups consume it; subclasses read
        /// it to see what is still available.
        /// </summary>
        protected Dictionary<receipt_detail_history, decimal> Histories { get; private set; }

        public List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>> BuildDistributeGroup(List<DistributeDetailQueryDTO> distributes,
            List<receipt_detail_history> histories)
        {
            Distributes = distributes;
            // A null RECEIVED_QTY counts as 0, and duplicate entries in histories make
            // ToDictionary throw.
            Histories = histories.ToDictionary(n => n, n => n.RECEIVED_QTY.GetValueOrDefault());

            var result = new List<KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>>();
            var groups = GetDistributeGroup();
            foreach (var item in groups)
            {
                var matchs = MatchHistories(item);

                Dictionary<receipt_detail_history, decimal> matchHistories = matchs;
                // The keys are copied first, so removing entries from Histories inside the loop
                // cannot break the enumeration. Every matched key must already be in Histories, or
                // the indexer throws.
                foreach (var key in matchHistories.Keys.ToList())
                {
                    // Example: received 10 and matched 4 leaves 6 for the next group; at exactly 0
                    // the history is removed, but a negative remainder is kept.
                    Histories[key] -= matchs[key];
                    ReduceHistoryReceivedQty(key, Histories[key]);
                    if (Histories[key] == 0)
                    {
                        Histories.Remove(key);
                    }
                }

                // Only the matched histories are kept in the result; the amount each one supplied
                // is dropped.
                result.Add(new KeyValuePair<List<DistributeDetailQueryDTO>, List<receipt_detail_history>>(item, matchs.Keys.ToList()));
            }
            return result;
        }

        /// <summary>
        /// 得到分配组
        /// </summary>
        /// <returns></returns>
        protected abstract IEnumerable<List<DistributeDetailQueryDTO>> GetDistributeGroup();

        /// <summary>
        /// 匹配,同一个客户批次不能混打
        /// </summary>
        /// <param name="distributes"></param>
        /// <returns></returns>
        protected abstract Dictionary<receipt_detail_history, decimal> MatchHistories(List<DistributeDetailQueryDTO> distributes);

        /// <summary>
        /// 减去已经使用掉的库存
        /// </summary>
        /// <param name="history"></param>
        /// <param name="surplusReceivedQty"></param>
        protected virtual void ReduceHistoryReceivedQty(receipt_detail_history history, decimal surplusReceivedQty)
        {
            
        }
    }
}
