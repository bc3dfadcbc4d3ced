/*
 * Pairs a shipping order id with its external order id; both stay null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingOrderUdfEditDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
