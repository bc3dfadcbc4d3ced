/*
 * Queues orders into a single group purely by Index, ignoring SKUs. Every order scores 0, and
 * neither a benchmark nor options affect the outcome.
 */
using SCM.Core;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity.BusinessInterface;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    /// <summary>
    /// 组波次（根据队列顺序进行塞单）
    /// </summary>
    public class OrderZeroSkuSimilarity : IOrderSkuSimilarity
    {
        /// <summary>
        /// Does nothing, so a benchmark never changes this calculation's output.
        /// </summary>
        public void SetBenchmarkOrder(OrderSkuSimilarityData benchmarkOrder)
        {
        }

        public List<OrderSkuSimilarityGroupResult> Calculate(List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options)
        {
            // Empty input yields no groups at all, rather than one group with an empty list.
            if (datas.Count == 0)
            {
                return new List<OrderSkuSimilarityGroupResult>();
            }

            return new List<OrderSkuSimilarityGroupResult>
            {
                new OrderSkuSimilarityGroupResult
                {
                    Results = datas.OrderBy(n => n.Index).Select(n => new OrderSkuSimilarityResult { OrderId = n.OrderId, SimilarityRate = 0 }).ToList()
                }
            };
        }
    }
}
