using SCM.WMS7.DTO.Api;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderDTO
    {
        public string DeliveryType { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
