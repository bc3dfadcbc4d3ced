using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class QcRuleDetailEditDTO
    {
        public decimal LINE_ID { get; set; }
        public string OrderContraintValue { get; set; }
        public string QC_RULE_ID { get; set; }
        public string SkuContraintValue { get; set; }
    }
}
