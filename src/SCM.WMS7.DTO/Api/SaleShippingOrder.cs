/*
 * Bundles a shipping order header edit DTO with the list of its detail edit DTOs.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SaleShippingOrder
    {
        public List<global::SCM.WMS7.DTO.Edit.ShippingOrderDetailEditDTO> shippingOrderDetailEditDTOs { get; set; }
        public SCM.WMS7.DTO.Edit.ShippingOrderEditDTO shippingOrderEditDTO { get; set; }
    }
}
