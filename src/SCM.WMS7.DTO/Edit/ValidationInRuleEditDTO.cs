/*
 * Header of a ValidationIn rule for one warehouse, given by WH_ID. Flags such as IS_DEFAULT and
 * IS_MANDATORY_MATCHING_RULE are strings, and PERCENT_OVERAGE_ASN is a nullable int, as on the
 * detail lines.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ValidationInRuleEditDTO
    {
        public string IS_MANDATORY_MATCHING_RULE { get; set; }
        public string VALIDATION_IN_RULE_ID { get; set; }
        public string CALCULATION_SKU_PALLENT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_ENABLE_ASN { get; set; }
        public string IS_OVERAGE_VALIDATION_ASN { get; set; }
        public string NONE_LPN_SC { get; set; }
        public int? PERCENT_OVERAGE_ASN { get; set; }
        public string WH_ID { get; set; }
    }
}
