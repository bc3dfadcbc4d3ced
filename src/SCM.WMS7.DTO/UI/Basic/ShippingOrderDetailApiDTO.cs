using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.UI.Basic
{
    public class ShippingOrderDetailApiDTO
    {
        public decimal? EXTERNAL_LINE_ID { get; set; }
        public decimal? ORDER_QTY { get; set; }
    }
}
