/*
 * Arranges orders for grouping by comparing each order's SKU owner and first SKU id, ranking
 * orders by Index. A benchmark order stays set across calls. Together with the threshold passed to
 * Calculate, it decides between one scored list and several groups of alike orders. Calculate must
 * store its options first, because the threshold check reads them.
 */
using SCM.Core;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity.BusinessInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    public class OrderOneSkuSimilarity : IOrderSkuSimilarity
    {
        private OrderSkuSimilarityOptions options;
        private OrderSkuSimilarityData benchmarkOrder;

        /// <summary>
        /// Falls back to default options when Calculate was given null. Their zero ThresholdRate
        /// turns the threshold off.
        /// </summary>
        protected OrderSkuSimilarityOptions Options
        {
            get
            {
                if (options == null)
                {
                    options = new OrderSkuSimilarityOptions();
                }
                return options;
            }
        }

        private bool IsLimitThreshold
        {
            get
            {
                return Options.ThresholdRate > 0;
            }
        }

        public void SetBenchmarkOrder(OrderSkuSimilarityData benchmarkOrder)
        {
            this.benchmarkOrder = benchmarkOrder;
        }

        public List<OrderSkuSimilarityGroupResult> Calculate(List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options)
        {
            if (datas.Count == 0)
            {
                return new List<OrderSkuSimilarityGroupResult>();
            }

            this.options = options;
            // With no threshold, or with a benchmark set, every order goes into one list. Orders
            // matching the benchmark (or the lowest-Index order) score 100 and come first. All
            // others score 0 and follow. Each part is sorted by Index.
            if (IsLimitThreshold == false || benchmarkOrder != null)
            {
                var first = benchmarkOrder ?? datas.OrderBy(n => n.Index).First();
                // Every order needs at least one SKU id, because First() throws on an empty list.
                var result = datas.Where(n => n.SkuOwnerId == first.SkuOwnerId && n.SkuIds.First() == first.SkuIds.First())
                             .OrderBy(n => n.Index)
                             .Select(n => new OrderSkuSimilarityResult { OrderId = n.OrderId, SimilarityRate = 100 })
                             .ToList();
                result.AddRange(datas.Where(n => n.SkuOwnerId != first.SkuOwnerId || n.SkuIds.First() != first.SkuIds.First())
                                .OrderBy(n => n.Index)
                                .Select(n => new OrderSkuSimilarityResult { OrderId = n.OrderId, SimilarityRate = 0 }));
                if (IsLimitThreshold)
                {
                    // For example, a threshold of 50 keeps the 100-rate matches and drops every
                    // 0-rate order.
                    result = result.Where(n => n.SimilarityRate >= Options.ThresholdRate).ToList();
                }
                return new List<OrderSkuSimilarityGroupResult>
                {
                    new OrderSkuSimilarityGroupResult
                    {
                        Results = result
                    }
                };
            }
            // With a threshold set and no benchmark, each owner and first-SKU pair forms its own
            // group. Groups are ordered by their smallest Index, and every rate is 100.
            return datas.GroupBy(n => CommonMethod.GenerateUniqueKey(n.SkuOwnerId, n.SkuIds.First()))
                        .OrderBy(n => n.Min(m => m.Index))
                        .Select(n => new OrderSkuSimilarityGroupResult
                        {
                            Results = n.OrderBy(a => a.Index)
                                       .Select(m => new OrderSkuSimilarityResult { OrderId = m.OrderId, SimilarityRate = 100 })
                                       .ToList()
                        }).ToList();
        }
    }
}
