/*
 * Names a relay rule set by id and name, with IS_ACTIVE held as a string.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RelayRuleSetEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string RELAY_RULE_SET_ID { get; set; }
        public string RELAY_RULE_SET_NAME { get; set; }
    }
}
