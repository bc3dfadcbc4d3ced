/*
 * Pairs a SKU lot with ReceviedQty, a non-nullable decimal that defaults to 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SkuSprayingInfo
    {
        public global::SCM.WMS7.DTO.Query.LotAttributeDTO SkuLot { get; set; }
        public decimal ReceviedQty { get; set; }
    }
}
