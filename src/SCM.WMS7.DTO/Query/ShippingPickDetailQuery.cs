/*
 * Gives one order's pick line at a location, with allocated, picked, reviewed and shipped
 * quantities that each read 0 until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingPickDetailQuery
    {
        public string SHIPPING_ORDER_ID { get; set; }
        public string LOC { get; set; }
        public decimal ALLOCATED_QTY { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal REVIEWED_QTY { get; set; }
        public decimal SHIPPED_QTY { get; set; }
    }
}
