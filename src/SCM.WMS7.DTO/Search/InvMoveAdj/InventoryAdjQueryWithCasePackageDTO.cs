/*
 * Holds one inventory row for adjustment queries: owner, SKU owner, SKU, location, lot,
 * LOT_ATTR01, LPN and case, with nullable available and usable quantities.
 */
using SCM.WMS7.DTO.Search.InvMoveAdj;
namespace SCM.WMS7.DTO.Query
{
    public class InventoryAdjQueryWithCasePackageDTO
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public string CASE_ID { get; set; }
        public string GUID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal? USABLE_QTY { get; set; }
        public string LOT_ATTR01 { get; set; }
    }
}
