/*
 * Identifies a shipping order line by ShippingOrderId and LineId and gives a SubtractQty; LineId
 * and SubtractQty are nullable decimals.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Receiving
{
    public class SplitShippingDetails
    {
        public decimal? LineId { get; set; }
        public string ShippingOrderId { get; set; }
        public decimal? SubtractQty { get; set; }
    }
}
