/*
 * Tunes similarity calculation; a ThresholdRate above zero turns thresholding on.
 */
namespace SCM.WMS7.Service.Common.Processor.OrderSkuSimilarity
{
    public class OrderSkuSimilarityOptions
    {
        public decimal ThresholdRate { get; set; }
    }
}
