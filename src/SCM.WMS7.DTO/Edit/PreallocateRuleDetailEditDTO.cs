using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PreallocateRuleDetailEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string PREALLOCATE_RULE_ID { get; set; }
    }
}
