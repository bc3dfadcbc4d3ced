/*
 * Identifies a shipping order line and its shipment quantity; both numbers may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Telvovik
{
    public class ShippingPallertQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public decimal? SHIPMENT_QTY { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
