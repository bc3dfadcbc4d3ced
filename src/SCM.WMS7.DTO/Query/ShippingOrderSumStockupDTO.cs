/*
 * Collects stock-up details and order ids under one customer name and converge location; its three
 * lists start null and are not kept aligned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingOrderSumStockupDTO
    {
        public string CUSTOMER_NAME { get; set; }
        public List<ShippingStockupDetailDTO> Details { get; set; }
        public List<string> EXTERNAL_ORDER_IDS { get; set; }
        public string LOC_CONVERGE { get; set; }
        public List<string> SHIPPING_ORDER_IDS { get; set; }
    }
}
