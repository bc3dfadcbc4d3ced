using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SonyBomInfo
    {
        public string BOM_UDF1 { get; set; }
        public string Boms { get; set; }
    }
}
