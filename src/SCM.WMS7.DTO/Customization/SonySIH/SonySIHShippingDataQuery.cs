/*
 * Holds one shipping line for scanning: order and receipt references, SKU, priority, status text,
 * and expected, shipped and current scan quantities. USER_SHIPPED_QTY is the only non-nullable
 * quantity, so it reads zero when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SonySIH
{
    public class SonySIHShippingDataQuery
    {
        public decimal? EXPECTED_QTY { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? NOW_SCAN_QTY { get; set; }
        public string PRIORITY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string STATUS_DESCR { get; set; }
        public decimal USER_SHIPPED_QTY { get; set; }
    }
}
