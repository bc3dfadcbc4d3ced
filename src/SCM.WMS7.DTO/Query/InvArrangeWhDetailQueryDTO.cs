/*
 * Holds one arrangement line for a warehouse view, with owner name, sequence number, location,
 * SKU, lot attributes 07 and 15, and available count and quantity.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvArrangeWhDetailQueryDTO
    {
        public string ARRANGE_ID { get; set; }
        public decimal AVAILABLE_COUNT { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string OWNER_ID { get; set; }
        public string OWNER_NAME { get; set; }
        /// <summary>
        /// SEQ_NO and AVAILABLE_QTY may be null, while AVAILABLE_COUNT is 0 on a new instance.
        /// </summary>
        public decimal? SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
