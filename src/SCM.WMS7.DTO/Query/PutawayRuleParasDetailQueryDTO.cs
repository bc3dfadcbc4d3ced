using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PutawayRuleParasDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string PUTAWAY_RULE_ID { get; set; }
        public string RSV_SORT_ID { get; set; }
    }
}
