using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDetailQuery
    {
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
