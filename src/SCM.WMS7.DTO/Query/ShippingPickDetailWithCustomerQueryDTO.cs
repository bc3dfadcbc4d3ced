/*
 * Joins a pick line's order, owner and SKU with its customer id, three customer UDF values, one
 * pick UDF and one order UDF, all as strings with no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDetailWithCustomerQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_UDF11 { get; set; }
        public string CUSTOMER_UDF12 { get; set; }
        public string CUSTOMER_UDF13 { get; set; }
        public string OWNER_ID { get; set; }
        public string PICK_UDF10 { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SO_UDF7 { get; set; }
    }
}
