/*
 * Requests a split of inventory on an LPN: SKU, lot, location, case and receipt identify the
 * stock, and SPLIT_QTY is a required decimal.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class LpnInventorySplitDTO
    {
        public string CASE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string RECEIPT_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal SPLIT_QTY { get; set; }
    }
}
