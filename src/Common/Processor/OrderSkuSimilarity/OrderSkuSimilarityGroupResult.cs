/*
 * Holds one group of scored orders returned by a similarity calculation.
 */
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    public class OrderSkuSimilarityGroupResult
    {
        public List<OrderSkuSimilarityResult> Results { get; set; }
    }
}
