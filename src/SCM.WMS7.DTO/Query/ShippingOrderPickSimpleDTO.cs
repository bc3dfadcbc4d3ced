/*
 * Pairs a shipping order's ids and converge location with its pick ids; PICK_IDS is null until a
 * caller assigns a list.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingOrderPickSimpleDTO
    {
        public string EXTERNAL_ORDER_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public List<string> PICK_IDS { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
