using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>One BOM of the Sony interface: the product (owner, SKU) and its components.</summary>
    public class SonyBom
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string BOM_UDF2 { get; set; }
        public List<SonyBomItem> Items { get; set; }
    }
}
