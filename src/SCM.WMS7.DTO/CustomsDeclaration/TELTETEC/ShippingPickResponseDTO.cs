/*
 * Bundles an LPN query result with a shipping pick detail query result, so both come back as one
 * object.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.TELTETEC
{
    public class ShippingPickResponseDTO
    {
        public global::SCM.WMS7.DTO.Query.LpnQueryDTO Lpn { get; set; }
        public global::SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO ShippingPickDetail { get; set; }
    }
}
