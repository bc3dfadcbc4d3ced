using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RZShippingStockupDetailQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string PACK_LEVEL { get; set; }
        public string PK_LOGICAL_LOC { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_UDF1 { get; set; }
        public string TO_LPN_ID { get; set; }
        public string UOM_ID { get; set; }
        public string UOM_NAME { get; set; }
        public string SKU_NAME { get; set; }
    }
}
