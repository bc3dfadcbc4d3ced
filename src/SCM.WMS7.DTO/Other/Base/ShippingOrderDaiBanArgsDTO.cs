/*
 * Arguments for a shipping order: customer group, external order id, the order and required
 * arrival dates, and user field 26.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other.Base
{
    public class ShippingOrderDaiBanArgsDTO
    {
        public string? customerGroup { get; set; }
        public string externalOrderId { get; set; }
        public DateTime? orderDate { get; set; }
        public DateTime? requireArriveTime { get; set; }
        public string soUdf26 { get; set; }
    }
}
