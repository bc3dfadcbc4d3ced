using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingContainerDetailDTO
    {
        public string SHIPPING_FROM_CONTAINER_ID { get; set; }
    }
}
