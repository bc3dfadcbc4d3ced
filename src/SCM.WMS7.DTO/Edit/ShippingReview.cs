/*
 * Holds an equipment number, an LPN id, a nullable quantity and a list of shipping order ids that
 * is null until assigned.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ShippingReview
    {
        public string EQUIPMENT_NO { get; set; }
        public string LPN_ID { get; set; }
        public decimal? QTY { get; set; }
        public List<string> SHIPPING_ORDER_IDS { get; set; }
    }
}
