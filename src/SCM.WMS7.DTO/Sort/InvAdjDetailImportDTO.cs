/*
 * Holds one imported inventory adjustment row: owner, SKU, location, lot, LPN and case strings,
 * with nullable adjustment and difference quantities.
 */
using SCM.WMS7.DTO.Sort;
namespace SCM.WMS7.DTO.Edit
{
    public class InvAdjDetailImportDTO
    {
        public decimal? ADJ_QTY { get; set; }
        public string CASE_ID { get; set; }
        public decimal? DIFF_QTY { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
