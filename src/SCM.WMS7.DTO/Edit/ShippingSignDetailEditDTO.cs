using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingSignDetailEditDTO
    {
        public string Id { get; set; }
        public string SHIPPING_HISTORY_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
