using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SkuPackEditDTO
    {
        public string IS_IN_DEFAULT { get; set; }
        public string IS_OT_DEFAULT { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
