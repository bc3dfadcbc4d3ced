/*
 * Non-nullable picked quantity for one shipping order, defaulting to 0.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderPickQtyDTO
    {
        public decimal PickedQty { get; set; }
        public string ShippingOrderId { get; set; }
    }
}
