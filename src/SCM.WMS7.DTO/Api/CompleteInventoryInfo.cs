/*
 * Pairs a SKU id with an available quantity that may be null.
 */
namespace SCM.WMS7.DTO.Api
{
    public class CompleteInventoryInfo
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
