/*
 * Inventory totals for one owner and SKU; AVAILABLE_QTY is nullable while the other two default to
 * zero.
 */
namespace SCM.WMS7.DTO.Other
{
    public class InvSumByOwnerSku
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal INV_QTY { get; set; }
        public decimal UNAVAILABLE_QTY { get; set; }
    }
}
