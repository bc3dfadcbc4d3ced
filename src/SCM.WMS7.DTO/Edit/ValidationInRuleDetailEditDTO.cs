using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ValidationInRuleDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string OrderFilter { get; set; }
        public string RdhFilter { get; set; }
        public string SkuFilter { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
    }
}
