using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingTradePartnerQueryDto
    {
        public string CUSTOMER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
