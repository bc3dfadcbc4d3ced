/*
 * Pairs a BOM_UDF1 string with a list of BOM entries that is null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SonyBomInfo
    {
        public string BOM_UDF1 { get; set; }
        public List<SonyBom> Boms { get; set; }
    }
}
