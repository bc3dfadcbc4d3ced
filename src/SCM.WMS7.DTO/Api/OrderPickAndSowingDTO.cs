/*
 * Extends SkuPickDTO with SKU name, unit, AB side, a nullable picked quantity, and per-order
 * quantities in Sowings.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class OrderPickAndSowingDTO : global::SCM.WMS7.DTO.Workbench.SkuPickDTO
    {
        public string AbSide { get; set; }
        public decimal? PickedQty { get; set; }
        public string SkuName { get; set; }
        public List<OrderPickQtyDTO> Sowings { get; set; }
        public string UomId { get; set; }
    }
}
