using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuClassEditDTO
    {
        public string PACK_ID { get; set; }
        public string SKU_CLASS_ID { get; set; }
        public string SKU_CLASS_ID_PARENT { get; set; }
    }
}
