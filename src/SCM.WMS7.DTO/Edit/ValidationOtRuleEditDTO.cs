/*
 * Header of a ValidationOt rule: its id, its WH_ID and a string IS_DEFAULT flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ValidationOtRuleEditDTO
    {
        public string VALIDATION_OT_RULE_ID { get; set; }
        public string IS_DEFAULT { get; set; }
        public string WH_ID { get; set; }
    }
}
