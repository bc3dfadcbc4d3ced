/*
 * Carries a shipping order id with its owner and route for import.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Import.CFB
{
    public class ShippingTransImportDTO
    {
        public string OWNER_ID { get; set; }
        public string ROUTE { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
