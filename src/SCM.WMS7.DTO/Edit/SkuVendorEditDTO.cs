using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuVendorEditDTO
    {
        public string SKU_VENDOR_GUID { get; set; }
        public string SKU_VENDOR_ID { get; set; }
    }
}
