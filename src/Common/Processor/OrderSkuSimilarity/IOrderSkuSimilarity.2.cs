/*
 * Calculates similarity groups for a list of order data under the given options. The comparison is
 * against a benchmark order that is set separately.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    /// <summary>
    /// 计算器依据两个订单，按照规则计算出两个订单的商品相似度
    /// </summary>
    public interface IOrderSkuSimilarity
    {
        List<OrderSkuSimilarityGroupResult> Calculate(List<OrderSkuSimilarityData> datas, OrderSkuSimilarityOptions options);
        void SetBenchmarkOrder(OrderSkuSimilarityData benchmarkOrder);
    }
}
