/*
 * Maps task_scheduler_rule_detail rows for EF Core, keyed by GUID. TASK_SCHEDULER_RULE_ID ties
 * each row by value to a task_scheduler_rule row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_scheduler_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_scheduler_rule_detail")]
    public partial class task_scheduler_rule_detail
    {
        public string CONSTRAINTS_ID { get; set; }
        /// <summary>
        /// Nullable, so a row may have no sequence number, and the database decides whether an
        /// ORDER BY on it puts those NULLs first or last.
        /// </summary>
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string TASK_SCHEDULER_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string SCHEDULER_NAME { get; set; }
        public string SCHEDULER_SETTING { get; set; }
        public string SORT_FIELD1 { get; set; }
        public string SORT_FIELD2 { get; set; }
        public string SORT_SC1 { get; set; }
        public string SORT_SC2 { get; set; }
    }
}
