/*
 * One imported receipt row: external receipt id, SKU, LOT_ATTR13 and a nullable quantity.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ImportReceiptDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string LOT_ATTR13 { get; set; }
        public string SKU_ID { get; set; }
        public decimal? QUANTITY { get; set; }
    }
}
