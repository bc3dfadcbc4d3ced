using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QcRuleEditDTO
    {
        public string QC_RULE_ID { get; set; }
    }
}
