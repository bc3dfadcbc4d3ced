/*
 * Records the execute status of one task generation rule line, keyed by GUID and by rule id plus
 * LINE_ID. LINE_ID reads 0 when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskGenerateDetailExcuteEditDTO
    {
        public string EXECUTE_STATUS { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string PARENT_GUID { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
    }
}
