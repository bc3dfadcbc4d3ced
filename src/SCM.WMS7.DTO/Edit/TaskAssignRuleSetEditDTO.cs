/*
 * Header fields of a task-assign rule set. Its TASK_ASSIGN_RULE_ID is the same id that the set's
 * detail and filter lines carry.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskAssignRuleSetEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public string TASK_ASSIGN_RULE_NAME { get; set; }
        public string TASK_ASSIGN_TYPE { get; set; }
    }
}
