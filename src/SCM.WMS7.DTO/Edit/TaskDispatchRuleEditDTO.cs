/*
 * Header of a task dispatch rule. The dispatch detail and sort lines carry the same
 * TASK_DISPATCH_RULE_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskDispatchRuleEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string PASSAGE_ID { get; set; }
        public string TASK_DISPATCH_RULE_ID { get; set; }
        public string TASK_DISPATCH_RULE_NAME { get; set; }
    }
}
