/*
 * Pick input for one order and SKU: a list of pick ids and a nullable quantity.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.CustomsDeclaration.MIBENEX
{
    public class PickDTO
    {
        public List<string> PickIds { get; set; }
        public decimal? PickQty { get; set; }
        public string ShippingOrderId { get; set; }
        public string SkuId { get; set; }
    }
}
