/*
 * Records one arrangement line as history by pairing source values with TO_ values for LPN, grid,
 * layer, location and lot attributes 03, 05, 07 and 15. It also keeps the SKU, owners, warehouse,
 * available count and quantity, and a FROM_GUID held apart from its own GUID.
 */
namespace SCM.WMS7.DTO.Query
{
    public class InvArrangeDetailHistoryQueryDTO
    {
        public string ARRANGE_ID { get; set; }
        public string GUID { get; set; }
        public string LPN_ID { get; set; }
        public string TO_LPN_GRID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_LPN_LAYER { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LOT_ATTR03 { get; set; }
        public string TO_LOT_ATTR05 { get; set; }
        public string TO_LOT_ATTR07 { get; set; }
        public string TO_LOT_ATTR15 { get; set; }
        public decimal? AVAILABLE_COUNT { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public string FROM_GUID { get; set; }
        /// <summary>
        /// LINE_ID is non-nullable here, so it is 0 on a new instance, while AVAILABLE_COUNT and
        /// AVAILABLE_QTY can be null.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string LOT_ATTR05 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_GRID { get; set; }
        public string LPN_LAYER { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
