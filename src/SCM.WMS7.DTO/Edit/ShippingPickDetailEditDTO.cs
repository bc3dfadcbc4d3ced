using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingPickDetailEditDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR11 { get; set; }
        public string LOT_ATTR12 { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_ID { get; set; }
        public string RECEIPT_STATUS { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SHIPPING_VALIDATION_SET { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_PROPERTY { get; set; }
        public string VENDOR_ID { get; set; }
        public string WHOLE_SCATTERED_BAG { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string LPN_ID { get; set; }
        public string CASE_ID { get; set; }
    }
}
