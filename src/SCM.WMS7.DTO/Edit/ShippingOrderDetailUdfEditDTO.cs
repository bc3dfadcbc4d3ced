using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderDetailUdfEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
