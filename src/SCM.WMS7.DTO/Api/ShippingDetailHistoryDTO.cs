using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingDetailHistoryDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR07 { get; set; }
        public string LOT_ATTR15 { get; set; }
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string UOM_ID { get; set; }
    }
}
