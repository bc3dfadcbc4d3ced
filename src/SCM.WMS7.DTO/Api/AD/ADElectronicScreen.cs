/*
 * Five nullable decimal figures: price, received, shipping, shipping sum and total received
 * quantities; each reads null until set.
 */
namespace SCM.WMS7.DTO.Api.AD
{
    public class ADElectronicScreen
    {
        public decimal? INV_PRICE { get; set; }
        public decimal? RECEIVED_QTY { get; set; }
        public decimal? SHIPPING_QTY { get; set; }
        public decimal? SHIPPING_SUM_QTY { get; set; }
        public decimal? TOTAL_RECEIVED_QTY { get; set; }
    }
}
