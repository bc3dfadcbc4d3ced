/*
 * Holds stock quantities for one owner and SKU; all five are nullable, so any of them may stay
 * null rather than 0.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvSkuDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public decimal? PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public decimal? TAKEUP_QTY { get; set; }
    }
}
