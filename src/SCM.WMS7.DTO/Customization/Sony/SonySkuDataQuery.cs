/*
 * Pairs a SKU's serial flag, kept as a string, with its serial rule.
 */
using SCM.WMS7.DTO.Query;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Customization.Sony
{
    public class SonySkuDataQuery
    {
        public string IS_SERIAL { get; set; }
        public SkuSerialRule skuSerialRule { get; set; }
    }
}
