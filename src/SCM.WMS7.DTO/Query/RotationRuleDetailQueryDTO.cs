using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class RotationRuleDetailQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string ROTATION_RULE_ID { get; set; }
    }
}
