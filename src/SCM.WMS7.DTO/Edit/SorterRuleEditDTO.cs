using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SorterRuleEditDTO
    {
        public decimal? SORTER_RULE_ID { get; set; }
    }
}
