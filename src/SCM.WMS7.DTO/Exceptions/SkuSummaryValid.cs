/*
 * Pairs lists of SKU class and group ids with their inventory counterparts; all four virtual lists
 * are null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Exceptions
{
    public class SkuSummaryValid
    {
        public virtual List<String> InvSkuClassIds { get; set; }
        public virtual List<String> InvSkuGroupIds { get; set; }
        public virtual List<String> SkuClassIds { get; set; }
        public virtual List<String> SkuGroupIds { get; set; }
    }
}
