/*
 * Scores how closely each order's SKU set matches a benchmark order, as a rate from 0 to 100.
 * Orders with no SKUs always go to the injected zero-SKU calculator. When no order has several
 * SKUs, or the given benchmark has at most one, the single-SKU orders go to the one-SKU
 * calculator. Otherwise this class picks a benchmark among the orders with the most SKUs and rates
 * that owner's orders by intersection over union. SetBenchmarkOrder, when used, must come before
 * Calculate, and the benchmark stays set for later calls. A positive threshold drops low rates and
 * lets up to three benchmarks be tried.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    public class DefaultOrderSkuSimilarity : IOrderSkuSimilarity
    {

        private OrderZeroSkuSimilarity zeroSkuSimilarity;

        private OrderOneSkuSimilarity oneSkuSimilarity;

        private OrderSkuSimilarityOptions options;

        /// <summary>
        /// Set only through SetBenchmarkOrder. When set, it replaces the chosen benchmark, allows a
        /// single round, and is not itself added at 100.
        /// </summary>
        private OrderSkuSimilarityData benchmarkOrder;

        /// <summary>
        /// Falls back to a default instance if read before the public Calculate has stored the
        /// caller's options.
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

        /// <summary>
        /// A zero or negative ThresholdRate means no limit: every order in the scored group is kept
        /// and the other orders are appended at rate 0.
        /// </summary>
        private bool IsLimitThreshold => Options.ThresholdRate > decimal.Zero;

        public DefaultOrderSkuSimilarity(OrderZeroSkuSimilarity zeroSkuSimilarity,
            OrderOneSkuSimilarity oneSkuSimilarity)
        {
            this.zeroSkuSimilarity = zeroSkuSimilarity;
            this.oneSkuSimilarity = oneSkuSimilarity;
        }

        /// <summary>
        /// Must be called before Calculate to take effect, because Calculate reads the field to
        /// choose its path.
        /// </summary>
        public void SetBenchmarkOrder(OrderSkuSimilarityData benchmarkOrder)
        {
            this.benchmarkOrder = benchmarkOrder;
        }

        public List<OrderSkuSimilarityGroupResult> Calculate(List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options)
        {
            this.options = options;

            // For example, a benchmark with one SKU sends the call to the single-SKU path even
            // when other orders hold several SKUs.
            var isMutli = datas.Any(n => n.SkuIds.Count > 1) && (benchmarkOrder == null || benchmarkOrder.SkuIds.Count > 1);
            // The zero-SKU orders are scored first, whichever path follows, and merged in at the
            // end.
            var noMatchResults = zeroSkuSimilarity.Calculate(datas.Where(n => n.SkuIds.Count == 0).ToList(), options).FirstOrDefault()?.Results ?? new List<OrderSkuSimilarityResult>();
            if (!isMutli)
            {
                var result = CalculateOneSku(datas, options);
                return MergeResult(result, noMatchResults);
            }
            // ToDictionary throws on a duplicate OrderId. The index serves as the tie-break and
            // the sort key below.
            var idxMap = datas.ToDictionary(n => n.OrderId, n => n.Index);
            var ownerGroups = datas.Where(n => n.SkuIds.Count > 0).GroupBy(n => n.SkuOwnerId).Select(n => n.ToList()).ToList();
            var groupMaxSkuIdCount = ownerGroups.ToDictionary(n => n, n => n.Max(m => m.SkuIds.Count));
            // This cannot be empty, because the multi-SKU path needs an order with more than one
            // SKU, and that order falls into some owner group.
            var maxSkuIdCount = groupMaxSkuIdCount.Values.Max();
            // Without a given benchmark, only owners whose largest order reaches the overall maximum
            // SKU count can supply a benchmark. For example, with counts 5 and 3, only the owner with 5 is kept.
            // A given benchmark keeps every owner so its own owner's group can be found.
            var ownerGroupInfo = ownerGroups.Where(n => benchmarkOrder != null || groupMaxSkuIdCount[n] == maxSkuIdCount).ToDictionary(n => n,
                n => new OwnerOrderSkuSimilarityGroupSkuCountInfo()
                {
                    SkuCount = maxSkuIdCount,
                    Orders = n.Where(m => m.SkuIds.Count == maxSkuIdCount).OrderBy(m => idxMap[m.OrderId]).ToList()
                });
            // With a threshold, up to three benchmarks are tried in turn and the best result is
            // kept.
            var benchmarkSelectedCount = 3;

            List<OrderSkuSimilarityResult> bestResult = null;
            List<OrderSkuSimilarityResult> bestNoMatchResult = noMatchResults;
            OrderSkuSelectGroup selectGroupInfo = null;

            if (benchmarkOrder != null)
            {
                benchmarkSelectedCount = 1;
            }

            var selectedBenchmarkOrderIds = new List<string>();

            while (benchmarkSelectedCount > 0)
            {
                selectGroupInfo = SelectGroup(ownerGroupInfo, idxMap, selectedBenchmarkOrderIds);
                if (selectGroupInfo == null) break;
                var nowResults = Calculate(selectGroupInfo.Benchmark, selectGroupInfo.Group, options);
                if (nowResults.Count == 0) break;

                // More kept orders wins. On equal counts, the earlier lowest index wins; for
                // example, 4 results with lowest index 0 beat 4 with lowest index 2.
                if (bestResult == null
                    || (bestResult.Count < nowResults.Count || (bestResult.Count == nowResults.Count
                                                                && bestResult.Min(n => idxMap[n.OrderId]) >
                                                                nowResults.Min(n => idxMap[n.OrderId]))))
                {
                    bestResult = nowResults;
                }
                // Without a threshold every order in the group already gets a rate, so further
                // benchmarks cannot add orders.
                if (!IsLimitThreshold) break;

                // A floored rate reaches 100 only for an identical SKU set, so duplicates of this
                // benchmark, and the benchmark itself, are not tried again.
                selectedBenchmarkOrderIds.AddRange(nowResults.Where(n => n.SimilarityRate == new decimal(100))
                    .Select(n => n.OrderId));

                benchmarkSelectedCount--;
            }

            // This returns an empty list even when zero-SKU results exist.
            if (bestResult == null) return new List<OrderSkuSimilarityGroupResult>();

            bestResult = bestResult
                .OrderByDescending(n => n.SimilarityRate)
                .ThenBy(n => idxMap[n.OrderId])
                .ToList();

            // The orders appended here go after the sorted ones, so they sit below the scored
            // orders.
            AppendResult(ownerGroups, bestResult, bestNoMatchResult, selectGroupInfo?.Group);

            return new List<OrderSkuSimilarityGroupResult>()
            {
                new OrderSkuSimilarityGroupResult()
                {
                    Results = bestResult
                }
            };
        }

        /// <summary>
        /// Finds the owner group and benchmark order for one round, or returns null when no
        /// candidate is left.
        /// </summary>
        private OrderSkuSelectGroup SelectGroup(Dictionary<List<OrderSkuSimilarityData>, OwnerOrderSkuSimilarityGroupSkuCountInfo> ownerGroupInfo,
            Dictionary<string, int> idxMap, List<string> selectedBenchmarkOrderIds)
        {
            if (benchmarkOrder != null)
            {
                foreach (var info in ownerGroupInfo)
                {
                    // Groups come from GroupBy and are never empty, so FirstOrDefault yields an
                    // order here.
                    if (info.Key.FirstOrDefault().SkuOwnerId == benchmarkOrder.SkuOwnerId)
                    {
                        return new OrderSkuSelectGroup()
                        {
                            Group = info.Key,
                            Benchmark = benchmarkOrder
                        };
                    }
                }
                return null;
            }
            var maxSkuIdCountGroup = (List<OrderSkuSimilarityData>)null;
            var benchmarData = (OrderSkuSimilarityData)null;
            foreach (var info in ownerGroupInfo)
            {
                var groupInfo = info.Value;
                OrderSkuSimilarityData model = null;
                // Orders is sorted by index, so the first unused order is the owner's earliest
                // candidate.
                foreach (var data in groupInfo.Orders)
                {
                    if (!selectedBenchmarkOrderIds.Contains(data.OrderId))
                    {
                        model = data;
                        break;
                    }
                }
                if (model != null)
                {
                    // Across owners, the candidate with the lowest index becomes the benchmark.
                    if (benchmarData == null ||
                        idxMap[model.OrderId] < idxMap[benchmarData.OrderId])
                    {
                        maxSkuIdCountGroup = info.Key;
                        benchmarData = model;
                    }
                }
            }

            if (benchmarData == null) return null;

            return new OrderSkuSelectGroup()
            {
                Group = maxSkuIdCountGroup,
                Benchmark = benchmarData
            };
        }


        /// <summary>
        /// Pairs the benchmark of one round with the owner group whose orders are rated against it.
        /// </summary>
        private class OrderSkuSelectGroup
        {
            public OrderSkuSimilarityData Benchmark { get; set; }

            public List<OrderSkuSimilarityData> Group { get; set; }
        }

        /// <summary>
        /// Holds an owner's candidate benchmarks: its orders whose SKU count equals the overall
        /// maximum. An owner below that maximum gets an empty list.
        /// </summary>
        private class OwnerOrderSkuSimilarityGroupSkuCountInfo
        {
            public int SkuCount { get; set; }

            public List<OrderSkuSimilarityData> Orders { get; set; }
        }



        /// <summary>
        /// Without a threshold, the zero-SKU results join the first group, or form a group of their
        /// own if there is none. With a threshold, they are always added as a separate group.
        /// </summary>
        private List<OrderSkuSimilarityGroupResult> MergeResult(List<OrderSkuSimilarityGroupResult> results, List<OrderSkuSimilarityResult> noMatchResults)
        {
            if (!IsLimitThreshold)
            {
                if (results.Count > 0)
                {
                    results.First().Results.AddRange(noMatchResults);
                }
                else if (noMatchResults.Count > 0)
                {
                    results = new List<OrderSkuSimilarityGroupResult>()
                    {
                        new OrderSkuSimilarityGroupResult()
                        {
                            Results = noMatchResults
                        }
                    };
                }
            }
            else if (noMatchResults.Count > 0)
            {
                results.Add(new OrderSkuSimilarityGroupResult()
                {
                    Results = noMatchResults
                });
            }
            return results;
        }

        /// <summary>
        /// Does nothing under a threshold. Otherwise it appends the other owners' orders and the
        /// zero-SKU results, so every order with SKUs appears once.
        /// </summary>
        private void AppendResult(List<List<OrderSkuSimilarityData>> ownerGroups, List<OrderSkuSimilarityResult> results, List<OrderSkuSimilarityResult> noMatchDatas, List<OrderSkuSimilarityData> selectGroup)
        {
            if (!IsLimitThreshold)
            {
                foreach (var orders in ownerGroups)
                {
                    if (orders == selectGroup) continue;
                    results.AddRange(orders.Select(n => new OrderSkuSimilarityResult()
                    {
                        SimilarityRate = decimal.Zero,
                        OrderId = n.OrderId,
                    }));
                }

                results.AddRange(noMatchDatas);
            }
        }

        /// <summary>
        /// Gives each order a rate of 0.
        /// </summary>
        private List<OrderSkuSimilarityResult> ToNoMactchResult(List<OrderSkuSimilarityData> noMatchData)
        {
            return noMatchData.Select(n => new OrderSkuSimilarityResult()
            {
                SimilarityRate = decimal.Zero,
                OrderId = n.OrderId,
            }).ToList();
        }

        /// <summary>
        /// Only orders with exactly one SKU are passed on; orders with more SKUs on this path are
        /// left out of the result.
        /// </summary>
        private List<OrderSkuSimilarityGroupResult> CalculateOneSku(List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options)
        {
            oneSkuSimilarity.SetBenchmarkOrder(benchmarkOrder);
            return oneSkuSimilarity.Calculate(datas.Where(n => n.SkuIds.Count == 1).ToList(), options);
        }

        /// <summary>
        /// Rates each order in the group against the benchmark. The list it returns is empty only
        /// if nothing passes the threshold and no benchmark is added.
        /// </summary>
        private List<OrderSkuSimilarityResult> Calculate(OrderSkuSimilarityData benchmarkData, List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options)
        {
            var nowResults = new List<OrderSkuSimilarityResult>();
            // A benchmark chosen from the data rates itself at 100. A given benchmark is left out.
            if (benchmarkOrder == null)
            {
                nowResults.Add(new OrderSkuSimilarityResult()
                {
                    OrderId = benchmarkData.OrderId,
                    SimilarityRate = new decimal(100),
                });
            }
            foreach (var target in datas)
            {
                // This is a reference comparison, so a given benchmark that is not in the list is
                // rated like any other order.
                if (target == benchmarkData) continue;
                // Set intersection over union, scaled to 100 and floored. For example, {A,B}
                // against {A,B,C} gives 2/3 → 66.67 → 66, and {A,B,D} against {A,B,C} gives 2/4 →
                // 50.
                var rate = Math.Floor(target.SkuIds.Intersect(benchmarkData.SkuIds).
                    Count() / (decimal)target.SkuIds.Union(benchmarkData.SkuIds).Count() * 100M);
                // The threshold is read from the stored options, not from the parameter.
                if (IsLimitThreshold && rate < Options.ThresholdRate) continue;
                nowResults.Add(new OrderSkuSimilarityResult()
                {
                    OrderId = target.OrderId,
                    SimilarityRate = rate,
                });
            }
            return nowResults;
        }

    }
}
