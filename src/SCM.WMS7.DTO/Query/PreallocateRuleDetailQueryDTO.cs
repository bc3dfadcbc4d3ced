using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class PreallocateRuleDetailQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
    }
}
