/*
 * Carries one detail line of a task-assign rule set as settable properties. The three constraint
 * ids are held only as id strings, and nothing here loads or checks the records they name.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TaskAssignRuleSetDetailEditDTO
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// LINE_ID is nullable, so an unnumbered line can be told apart from one numbered 0.
        /// EXECUTE_SEQ_NO is a plain decimal and reads 0 when unset.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string LOC_CONSTRAINT_ID { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public string CUSTOMER_TYPE_PSC { get; set; }
        public string EXECUTE_AREA { get; set; }
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string EXECUTE_ZONE { get; set; }
        public string LOC_USAGE { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string PICK_TASK_TYPE_SC { get; set; }
        public string TASK_ASSIGN_MODE { get; set; }
    }
}
