using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The task_assign_rule_filter row as the UI edits and lists it (registered against task_assign_rule_filter with AddModelDto in RegisterOraModel).
    /// </summary>
    public class TaskAssignRuleFilterQueryDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public string RULE_FIELD { get; set; }
        public decimal SEQ_NO { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public int OPERATE_METHOD { get; set; }
        public string RULE_VALUE { get; set; }
        public string RULE_VALUE2 { get; set; }
    }
}
