using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ValidationInRuleDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
    }
}
