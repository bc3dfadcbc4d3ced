/*
 * Identifies a SKU by owner and SKU id, both strings.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    public class SkuIdInfo
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
