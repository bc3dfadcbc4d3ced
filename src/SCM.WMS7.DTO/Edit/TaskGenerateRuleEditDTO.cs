/*
 * Header of a task generation rule: its id, name, active flag, data source and generate dimension.
 * It also holds two constraint ids as plain strings, and no link to them is checked here.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskGenerateRuleEditDTO
    {
        public string DATA_SOURCE { get; set; }
        public string GENERATE_DIMENSION { get; set; }
        public string IS_ACTIVE { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
        public string TASK_GENERATION_RULE_NAME { get; set; }
        public string TASK_SOURCE_CONSTRAINT_ID { get; set; }
    }
}
