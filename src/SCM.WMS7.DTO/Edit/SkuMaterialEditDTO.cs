using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuMaterialEditDTO
    {
        public decimal? EFFECTIVE_DATE { get; set; }
        public DateTime? EXPIRE_DATE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
    }
}
