using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ValidationInRuleEditDTO
    {
        public string IS_MANDATORY_MATCHING_RULE { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
    }
}
