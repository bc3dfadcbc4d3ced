using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class ShippingPickDetailEditSkipDTO : SCM.WMS7.DTO.Api.IsDataCompleted
    {
        public string LOC { get; set; }
        public string SKU_ID { get; set; }
        public bool IsCompleted { get; set; }
    }
}
