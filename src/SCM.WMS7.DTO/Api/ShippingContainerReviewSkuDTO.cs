/*
 * Carries one SKU review scan with a quantity, an optional case quantity, a serial number and the
 * pick ids it covers.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerReviewSkuDTO
    {
        public decimal? CaseQty { get; set; }
        public bool IsPLU { get; set; }
        public List<string> PickIds { get; set; }
        public decimal Qty { get; set; }
        public string SkuId { get; set; }
        public string SerialNo { get; set; }
    }
}
