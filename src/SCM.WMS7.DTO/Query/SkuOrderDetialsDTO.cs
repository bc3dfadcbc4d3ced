/*
 * Holds one shipping-order line with SKU, quantities as strings and a lot-attribute type map; it
 * matches the allocation detail without its two lot-attribute strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuOrderDetialsDTO
    {
        public string LINE_ID { get; set; }
        public Dictionary<string, string> LOT_ATTR_TYPE { get; set; }
        public string LOT_AVL { get; set; }
        public string ORDER_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
