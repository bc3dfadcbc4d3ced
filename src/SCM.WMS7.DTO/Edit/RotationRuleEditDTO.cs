using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class RotationRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string ROTATION_RULE_ID { get; set; }
        public string ROTATION_RULE_NAME { get; set; }
    }
}
