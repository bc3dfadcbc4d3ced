using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class ShippingTransportDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string INCO_TERMS_SC { get; set; }
        public string IS_BILLING { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string TRANSPORT_MODE_GID { get; set; }
        public string TRANSPORT_MODE_ID { get; set; }
    }
}
