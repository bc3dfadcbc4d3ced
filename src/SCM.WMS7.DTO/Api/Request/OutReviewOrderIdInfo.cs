/*
 * Identifies the order under review by order, shipping order or packing id, tagged with an
 * OutReviewOrderIdType, plus two flags that default to false.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.Request
{
    public class OutReviewOrderIdInfo
    {
        public bool IsIdentifyOrder { get; set; }
        public bool IsMultiOrder { get; set; }
        public string OrderId { get; set; }
        public string ShippingOrderId { get; set; }
        public string ShippingPackingId { get; set; }
        public OutReviewOrderIdType Type { get; set; }
    }
}
