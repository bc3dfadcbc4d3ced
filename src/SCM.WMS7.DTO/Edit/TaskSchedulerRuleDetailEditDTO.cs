/*
 * One scheduler line of a task scheduler rule. It carries both a CONSTRAINTS_ID and the constraint
 * lines in CONSTRAINTS, plus up to two sort keys, each a field paired with its own SORT_SC value.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskSchedulerRuleDetailEditDTO
    {
        public List<ConstraintsDetailEditDTO> CONSTRAINTS { get; set; }
        public string CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// EXECUTE_SEQ_NO is nullable, whereas LINE_ID is a plain decimal that reads 0 when unset.
        /// </summary>
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string SCHEDULER_NAME { get; set; }
        public string SCHEDULER_SETTING { get; set; }
        public string SORT_FIELD1 { get; set; }
        public string SORT_FIELD2 { get; set; }
        public string SORT_SC1 { get; set; }
        public string SORT_SC2 { get; set; }
        public string TASK_SCHEDULER_RULE_ID { get; set; }
    }
}
