using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class PreallocateRuleEditDTO
    {
        public string PREALLOCATE_RULE_ID { get; set; }
    }
}
