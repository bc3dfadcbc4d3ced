/*
 * Pairs one v_shipping_list row with a list of shipping_pick_detail rows; both are null until
 * assigned.
 */
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Record
{
    public class ShippingOrderPickComplexDTO
    {
        public List<shipping_pick_detail> pickdetaillist { get; set; }
        public global::SCM.WMS7.Model.Models.v_shipping_list vshippinglist { get; set; }
    }
}
