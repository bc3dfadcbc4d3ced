using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingDetailHistoryEditDTO
    {
        public string EXTERNAL_LOT { get; set; }
        public string LOT_ATTR04 { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public DateTime? PRODUCE_DATE { get; set; }
        public string SDH_UDF5 { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TO_LPN_ID { get; set; }
        public string VENDOR_ID { get; set; }
        public string SIGNER { get; set; }
        public DateTime? SIGN_DATE { get; set; }
        public decimal? SIGN_QTY { get; set; }
        public int SIGN_STATUS { get; set; }
    }
}
