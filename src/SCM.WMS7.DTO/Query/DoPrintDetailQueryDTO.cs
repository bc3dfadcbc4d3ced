/*
 * Holds one line to print: SKU, external order, a UDF, and ordered and scanned quantities.
 */
namespace SCM.WMS7.DTO.Query
{
    public class DoPrintDetailQueryDTO
    {
        public string DETAIL_UDF11 { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? QTY { get; set; }
        public decimal? SCAN_QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
