using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Exceptions
{
    public class SkuSummaryValid
    {
        public List<String> InvSkuClassIds { get; set; }
        public List<String> InvSkuGroupIds { get; set; }
        public List<String> SkuClassIds { get; set; }
        public List<String> SkuGroupIds { get; set; }
    }
}
