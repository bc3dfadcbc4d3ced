using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SkuReplenishmentQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string TO_LOC_USAGE { get; set; }
    }
}
