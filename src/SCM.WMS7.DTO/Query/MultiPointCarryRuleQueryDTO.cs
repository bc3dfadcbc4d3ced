using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The multipoint_carry_rule row as the UI edits and lists it (registered against multipoint_carry_rule with AddModelDto in RegisterOraModel).
    /// </summary>
    public class MultiPointCarryRuleQueryDTO
    {
        public string CARRY_RULE_ID { get; set; }
        public string CARRY_RULE_NAME { get; set; }
        public DateTime? GENERATE_TIME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
