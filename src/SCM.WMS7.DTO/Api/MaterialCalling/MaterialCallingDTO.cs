/*
 * Material call for a ProductLineId with an external id and a list of MaterialDTO items.
 * IsDeductMaterial defaults to false.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.MaterialCalling
{
    public class MaterialCallingDTO
    {
        public string ExternalId { get; set; }
        public bool IsDeductMaterial { get; set; }
        public List<global::SCM.WMS7.DTO.Api.ShippingOrder.Shippings.Detials.MaterialDTO> Materials { get; set; }
        public string ProductLineId { get; set; }
    }
}
