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
        public shipping_order ShippingOrder { get; set; }
        public List<shipping_order_detail> ShippingOrderDetails { get; set; }
        public string ShippingPackingDetail { get; set; }
    }
}
