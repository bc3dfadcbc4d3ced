/*
 * Maps the task_assign_rule_set_detail table for Entity Framework Core with GUID as the key,
 * rather than TASK_ASSIGN_RULE_ID and LINE_ID. The key alone does not stop several rows from
 * sharing the same rule and line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_assign_rule_set_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_assign_rule_set_detail")]
    public partial class task_assign_rule_set_detail
    {
        public string CUSTOMER_TYPE_PSC { get; set; }
        public string EXECUTE_AREA { get; set; }
        /// <summary>
        /// A non-nullable decimal, 0 when unset, while LINE_ID is nullable.
        /// </summary>
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string EXECUTE_ZONE { get; set; }
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LINE_ID { get; set; }
        /// <summary>
        /// LOC_CONSTRAINT_ID, ORDER_CONSTRAINT_ID and SKU_CONSTRAINT_ID are plain strings with no
        /// navigation declared in this class.
        /// </summary>
        public string LOC_CONSTRAINT_ID { get; set; }
        public string LOC_USAGE { get; set; }
        public string ORDER_CONSTRAINT_ID { get; set; }
        public string ORDER_TYPE_SC { get; set; }
        public string PICK_TASK_TYPE_SC { get; set; }
        public string SKU_CONSTRAINT_ID { get; set; }
        public string TASK_ASSIGN_MODE { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
    }
}
