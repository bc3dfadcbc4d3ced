/*
 * Holds one arrangement line with its arrangement status, location, owners, SKU, lot attributes 07
 * and 15, and available count and quantity.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvArrangeDetailQueryDTO
    {
        public string ARRANGE_ID { get; set; }
        public int ARRANGE_STATUS { get; set; }
        /// <summary>
        /// AVAILABLE_COUNT is non-nullable here, unlike in InvArrangeDetailEDQueryDTO, so it is 0
        /// on a new instance.
        /// </summary>
        public decimal AVAILABLE_COUNT { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
