/*
 * One reviewed SKU on an order package. It has a non-nullable review quantity, a nullable SKU
 * quantity and a text abnormal reason.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderReviewSkuInfo
    {
        public decimal ReviewQty { get; set; }
        public string ShippingOrderId { get; set; }
        public string ShippingPackingId { get; set; }
        public string SkuId { get; set; }
        public decimal? SkuQty { get; set; }
        public string AbnormalReason { get; set; }
    }
}
