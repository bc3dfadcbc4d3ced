/*
 * Pairs an order id with its similarity rate. The calculations shown set the rate to either 0 or
 * 100.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    public class OrderSkuSimilarityResult
    {
        /// <summary>
        /// 订单ID
        /// </summary>
        public string OrderId { get; set; }

        /// <summary>
        /// 相似度比率（0-100）
        /// </summary>
        public decimal SimilarityRate { get; set; }
    }
}
