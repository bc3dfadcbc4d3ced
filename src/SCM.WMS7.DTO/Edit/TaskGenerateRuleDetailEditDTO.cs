/*
 * One detail line of a task generation rule, naming a device, its type and its task type. LINE_ID
 * and PRIORITY are non-nullable decimals, so both read 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskGenerateRuleDetailEditDTO
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string DEVICE_NAME { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        public string DEVICE_TYPE { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal PRIORITY { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
    }
}
