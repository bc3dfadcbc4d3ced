/*
 * Names a SKU together with a call quantity that may be null.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.ShippingOrder.Shippings.Detials
{
    public class MaterialDTO
    {
        public decimal? CallQty { get; set; }
        public string SkuId { get; set; }
    }
}
