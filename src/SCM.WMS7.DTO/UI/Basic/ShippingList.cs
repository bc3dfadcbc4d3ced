/*
 * Pairs a DateTime with a shipped quantity sum that may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class ShippingList
    {
        public DateTime DATE { get; set; }
        public decimal? SHIPPING_SUM_QTY { get; set; }
    }
}
