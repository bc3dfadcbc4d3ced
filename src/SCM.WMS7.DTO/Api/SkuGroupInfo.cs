/*
 * Holds five string SKU group slots, SkuGroup1 to SkuGroup5, each null until set and independent
 * of the others.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class SkuGroupInfo
    {
        public string SkuGroup1 { get; set; }
        public string SkuGroup2 { get; set; }
        public string SkuGroup3 { get; set; }
        public string SkuGroup4 { get; set; }
        public string SkuGroup5 { get; set; }
    }
}
