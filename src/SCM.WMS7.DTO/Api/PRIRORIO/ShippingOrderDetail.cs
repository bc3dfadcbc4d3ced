using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api.PRIRORIO
{
    public class ShippingOrderDetail
    {
        public decimal? QTY { get; set; }
        public string SKU_ID { get; set; }
    }
}
