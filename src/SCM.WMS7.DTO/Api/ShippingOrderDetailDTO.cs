using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderDetailDTO
    {
        public string SKU_ID { get; set; }
    }
}
