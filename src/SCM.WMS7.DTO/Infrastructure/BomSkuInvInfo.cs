/*
 * Holds one BOM SKU inventory line: SKU, lot, pack, line id, and actual, available and on-hand
 * quantities, with every number nullable.
 */
namespace SCM.WMS7.DTO.Infrastructure
{
    public class BomSkuInvInfo
    {
        public decimal? ACTUAL_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT { get; set; }
        public decimal? ON_HAND_QTY { get; set; }
        public string PACK { get; set; }
        public string SKU_ID { get; set; }
    }
}
