using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query.PO
{
    public class SKU_PACK
    {
        public string PACK_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
