using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingOrderDetailDTO
    {
        public static string SKU_ID { get; set; }
    }
}
