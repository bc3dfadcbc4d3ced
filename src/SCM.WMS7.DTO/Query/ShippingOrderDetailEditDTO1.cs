using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderDetailEditDTO1
    {
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
