/*
 * Holds three optional order dates and two LPN counts; the dates stay null when unset, while the
 * counts default to 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ShippingOrderExtendQueryDTO
    {
        public DateTime? ACTUAL_SHIP_DATE { get; set; }
        public int LPN_PICK_COUNT { get; set; }
        public int LPN_SHIPPING_COUNT { get; set; }
        public DateTime? REQUEST_ARRIVAL_DATE { get; set; }
        public DateTime? REQUEST_SHIP_DATE { get; set; }
    }
}
