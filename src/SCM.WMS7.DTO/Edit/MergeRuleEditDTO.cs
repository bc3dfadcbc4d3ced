using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MergeRuleEditDTO
    {
        public string MERGE_RULE_ID { get; set; }
        public List<RuleSetValue> RuleSetValueList { get; set; }
    }
}
