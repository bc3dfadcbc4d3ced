/*
 * Header of a task scheduler rule; its lines carry the same TASK_SCHEDULER_RULE_ID. CONSTRAINTS_ID
 * here is a single id string, with no constraint lines attached.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskSchedulerRuleEditDTO
    {
        public string CONSTRAINTS_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_GROUP { get; set; }
        public string TASK_ISSUED_MODE { get; set; }
        public string TASK_SCHEDULER_RULE_ID { get; set; }
        public string TASK_SCHEDULER_RULE_NAME { get; set; }
    }
}
