/*
 * Identifies an order line by OmsOrderId and LineId and gives a nullable SplitQty.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.ShippingState
{
    public class SplitOrderArgs
    {
        public decimal? LineId { get; set; }
        public string OmsOrderId { get; set; }
        public decimal? SplitQty { get; set; }
    }
}
