/*
 * Groups one shipping order query, a list of its detail queries and one packing detail with order
 * and review counts. The counts are ints that default to 0, IS_SERIAL is a string flag, and the
 * list stays null unless assigned.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.DraraVia
{
    public class ReviewOrderInfo
    {
        public string IS_SERIAL { get; set; }
        public int OrderCount { get; set; }
        public int ReviewCount { get; set; }
        public ShippingOrderQueryDTO ShippingOrder { get; set; }
        public List<ShippingOrderDetailQueryDTO> ShippingOrderDetails { get; set; }
        public ShippingPackingDetailEditDTO ShippingPackingDetail { get; set; }
    }
}
