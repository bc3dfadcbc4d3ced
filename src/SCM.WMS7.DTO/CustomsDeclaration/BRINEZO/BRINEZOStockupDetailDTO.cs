/*
 * Holds one stockup line: order references, SKU names, vendor, product line with its ticket
 * sequence number, two lot attributes, work shift, location, and SSD_UDF8 to SSD_UDF10.
 * MIN_PACK_QTY and the sequence number are nullable decimals; every other field is a string.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.BRINEZO
{
    public class BRINEZOStockupDetailDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public decimal? MIN_PACK_QTY { get; set; }
        public string PRODUCT_LINE { get; set; }
        public decimal? PRODUCT_LINEID_TICKET_SEQ_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string SSD_UDF10 { get; set; }
        public string SSD_UDF8 { get; set; }
        public string SSD_UDF9 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
        public string WORK_SHIFT { get; set; }
        public string LOC { get; set; }
    }
}
