using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuQueryDTO
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_NAME { get; set; }
        public decimal? NET_WGT { get; set; }
        public string SKU_SPEC { get; set; }
        public string SKU_STYLE { get; set; }
    }
}
