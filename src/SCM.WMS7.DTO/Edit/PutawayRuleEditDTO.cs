/*
 * Holds a putaway rule header: its id, its warehouse and an IS_ACTIVE string flag.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayRuleEditDTO
    {
        public string PUTAWAY_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string WH_ID { get; set; }
    }
}
