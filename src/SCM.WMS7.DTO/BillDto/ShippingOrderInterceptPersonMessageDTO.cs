/*
 * Carries four strings: a shipping order id, a user's id and name, and a warehouse id.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.BillDto
{
    public class ShippingOrderInterceptPersonMessageDTO
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string USER_ID { get; set; }
        public string USER_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
