using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingStockupDetailEditDTO
    {
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOT_ATTR01 { get; set; }
        public string LOT_ATTR02 { get; set; }
        public string LPN_ID { get; set; }
        public decimal? ORDER_LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SSD_UDF1 { get; set; }
        public string SSD_UDF3 { get; set; }
        public string SSD_UDF4 { get; set; }
        public string SSD_UDF5 { get; set; }
        public string SSD_UDF6 { get; set; }
        public string SSD_UDF8 { get; set; }
        public string SSD_UDF9 { get; set; }
        public string WH_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
    }
}
