/*
 * Gives a stock-pick quantity for one shipping-order line, with the external order ID, customer,
 * vendor and LOT_ATTR03 of that line.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class StockPickDetail
    {
        public string CUSTOMER_NAME { get; set; }
        public string EXTERNAL_ORDER_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOT_ATTR03 { get; set; }
        public string OWNER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public decimal? STOCK_PICK_QTY { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
