using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyRuleEditDTO
    {
        public string TALLY_RULES_ID { get; set; }
    }
}
