/*
 * Holds a carry rule header: id, name, generation time and active flag, all as text.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MultiPointCarryRuleEditDTO
    {
        public string CARRY_RULE_ID { get; set; }
        public string CARRY_RULE_NAME { get; set; }
        public string GENERATE_TIME { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
