/*
 * Holds one tally rule with its parent links, class, computing strategy and IS_ACTIVE flag, with
 * no logic.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyRuleEditDTO
    {
        /// <summary>
        /// TALLY_RULES_ID and TALLY_RULE_ID are separate strings. The parent link is split into an
        /// int group id, which reads 0 when unset, and a string rule id.
        /// </summary>
        public string TALLY_RULES_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public int PARENT_TALLY_RULES_GROUP_ID { get; set; }
        public string PARENT_TALLY_RULES_ID { get; set; }
        public string TALLY_CLASS { get; set; }
        public string TALLY_RULE_COMPUTING_STRATEGY { get; set; }
        public string TALLY_RULE_ID { get; set; }
    }
}
