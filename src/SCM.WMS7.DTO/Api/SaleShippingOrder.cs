using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SaleShippingOrder
    {
        public string shippingOrderDetailEditDTOs { get; set; }
        public string shippingOrderEditDTO { get; set; }
    }
}
