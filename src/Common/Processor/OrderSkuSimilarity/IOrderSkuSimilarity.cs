/*
 * Calculate turns OrderSkuSimilarityData entries and options into grouped results. A benchmark
 * order can also be set for comparison.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    /// <summary>
    /// 计算订单的相似度
    /// </summary>
    public interface IOrderSkuSimilarity
    {
        List<OrderSkuSimilarityGroupResult> Calculate(List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options);

        /// <summary>
        /// 设置对比的订单
        /// </summary>
        /// <param name="benchmarkOrder"></param>
        void SetBenchmarkOrder(OrderSkuSimilarityData benchmarkOrder);
    }
}
