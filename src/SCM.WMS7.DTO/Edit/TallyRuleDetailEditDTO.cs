/*
 * Holds one line of a tally rule, with no logic. It carries a CLASSIFICATION_TYPE with its
 * TYPE_VALUE in a numbered group, plus creation audit fields.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyRuleDetailEditDTO
    {
        public string CLASSIFICATION_TYPE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        /// <summary>
        /// GROUP_NUMBER is a plain int that reads 0 when unset; nothing here checks that lines
        /// sharing a group agree.
        /// </summary>
        public int GROUP_NUMBER { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string TALLY_RULES_ID { get; set; }
        public string RULE_ID { get; set; }
        public string TYPE_VALUE { get; set; }
    }
}
