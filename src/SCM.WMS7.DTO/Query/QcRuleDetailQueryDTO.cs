using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class QcRuleDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string QC_RULE_ID { get; set; }
    }
}
