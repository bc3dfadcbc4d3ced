using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SorterRuleEditDTO
    {
        public string SORTER_RULE_ID { get; set; }
    }
}
