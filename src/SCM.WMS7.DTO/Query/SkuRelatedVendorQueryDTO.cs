using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuRelatedVendorQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_NAME2 { get; set; }
        public string VENDOR_ID { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
