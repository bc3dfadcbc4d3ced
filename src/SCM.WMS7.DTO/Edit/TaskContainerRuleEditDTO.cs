/*
 * Header of a task container rule. Every field is a string, the limit included, so code that needs
 * CONTAINER_TASK_LIMIT as a number has to parse it.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskContainerRuleEditDTO
    {
        public string CONTAINER_CATEGORY { get; set; }
        public string CONTAINER_TASK_LIMIT { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_CONTAINER_RULE_ID { get; set; }
        public string TASK_CONTAINER_RULE_NAME { get; set; }
    }
}
