/*
 * Holds a customer id and two shipping order strings, SO_UDF7 and SO_UDF9.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class VShippingOrderList
    {
        public string CUSTOMER_ID { get; set; }
        public string SO_UDF7 { get; set; }
        public string SO_UDF9 { get; set; }
    }
}
