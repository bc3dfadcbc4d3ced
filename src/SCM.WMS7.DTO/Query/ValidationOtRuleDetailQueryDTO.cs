using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class ValidationOtRuleDetailQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public string VALIDATION_OT_RULE_ID { get; set; }
    }
}
