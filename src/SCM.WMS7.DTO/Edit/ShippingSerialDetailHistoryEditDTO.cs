using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingSerialDetailHistoryEditDTO
    {
        public string OWNER_ID { get; set; }
        public string SERIAL_GUID { get; set; }
        public string SERIAL_NO { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
