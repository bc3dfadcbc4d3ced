using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskAssignRuleEditDTO
    {
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public List<TaskAssignRuleFilterEditDTO> task_assign_rule_filter { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
