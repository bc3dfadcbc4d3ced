/*
 * Bundles a shipping order header and id with one line id or several, pick-cancel data and a
 * shipping-canceled flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class OrderDetailAction
    {
        public SCM.WMS7.Model.Models.shipping_order Header { get; set; }
        public decimal? LineId { get; set; }
        public List<decimal> LineIds { get; set; }
        public string OrderId { get; set; }
        public PickCancelData PickCancelDatas { get; set; }
        public bool ShippingCanceled { get; set; }
    }
}
