/*
 * Holds one return label's print data: receipt, LPN, vendor and SKU details. PRODUCE_DATE is a
 * string, so dates arrive already formatted, and LPN_QTY may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization
{
    public class ReturnPrintDTO
    {
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string LPN_ID { get; set; }
        public decimal? LPN_QTY { get; set; }
        public string PRODUCE_DATE { get; set; }
        public string QR_CODE { get; set; }
        public string SKU_COLOR { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_SPEC { get; set; }
        public string VENDOR_ID { get; set; }
    }
}
