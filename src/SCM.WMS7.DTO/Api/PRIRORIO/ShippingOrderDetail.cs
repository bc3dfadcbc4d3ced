using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.PRIRORIO
{
    /// <summary>A line of PRIRORIOService.CreateShippingOrder's request (SKU and quantity), which GetShippingOrderDetail copies by hand onto a new order line; nothing maps or fills it.</summary>
    public class ShippingOrderDetail
    {
        public decimal? QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
