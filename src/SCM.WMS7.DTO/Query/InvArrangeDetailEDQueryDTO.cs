/*
 * Carries one stock line on an arrangement. It holds the location and target location, LPN with
 * two user fields, owner and SKU, available count and quantity, and lot attributes 03, 05, 07 and
 * 15.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvArrangeDetailEDQueryDTO
    {
        public string ARRANGE_ID { get; set; }
        /// <summary>
        /// Every numeric field here is nullable, including LINE_ID, so a line may arrive with no
        /// count, quantity or line number.
        /// </summary>
        public decimal? AVAILABLE_COUNT { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string GUID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        public string LPN_UDF1 { get; set; }
        public string LPN_UDF2 { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_LOC { get; set; }
    }
}
