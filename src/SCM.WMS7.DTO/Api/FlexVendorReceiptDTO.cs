/*
 * Carries one vendor receipt line: external receipt ids, vendor, carrier, SKU, expected quantity,
 * unit price, total amount, two lot attributes and several UDF strings.
 */
using System;
namespace SCM.WMS7.DTO.Api
{
    public class FlexVendorReceiptDTO
    {
        public string CARRIER_ID { get; set; }
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID2 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR13 { get; set; }
        /// <summary>
        /// NO_PO_IMPORTED is a string, not a bool, so it holds whatever flag text the source sends.
        /// </summary>
        public string NO_PO_IMPORTED { get; set; }
        public string RD_UDF10 { get; set; }
        public string RD_UDF4 { get; set; }
        public string RD_UDF6 { get; set; }
        public string RD_UDF7 { get; set; }
        public string RD_UDF8 { get; set; }
        public string RD_UDF9 { get; set; }
        public string R_UDF10 { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// TOTAL_AMOUNT and UNIT_PRICE are set separately, and nothing here derives one from the
        /// other. A total of 10 with a price of 2 and a quantity of 4 stays 10.
        /// </summary>
        public decimal? TOTAL_AMOUNT { get; set; }
        public decimal? UNIT_PRICE { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
