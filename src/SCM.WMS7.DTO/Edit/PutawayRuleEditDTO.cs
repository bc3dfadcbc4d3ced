using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PutawayRuleEditDTO
    {
        public string PUTAWAY_RULE_ID { get; set; }
    }
}
