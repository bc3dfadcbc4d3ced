/*
 * Holds a merge rule header with its RuleSetValue list from Quantum.FrameWorkCore.WebUI, a default
 * flag and a SQL filter text.
 */
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class MergeRuleEditDTO
    {
        public string MERGE_RULE_ID { get; set; }
        public List<RuleSetValue> RuleSetValueList { get; set; }
        public string IS_DEFAULT { get; set; }
        public string MERGE_FILTER_SQL { get; set; }
        public string WH_ID { get; set; }
    }
}
