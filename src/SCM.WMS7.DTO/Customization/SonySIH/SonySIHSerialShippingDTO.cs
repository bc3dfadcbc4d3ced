using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.SonySIH
{
    public class SonySIHSerialShippingDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string EXTERNAL_RECEIPT_ID { get; set; }
        public string FROM_SERIAL_NO { get; set; }
        public decimal? LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public List<string> SERIAL_NOS { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
