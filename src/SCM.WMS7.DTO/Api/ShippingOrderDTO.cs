using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderDTO
    {
        public string DeliveryType { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
