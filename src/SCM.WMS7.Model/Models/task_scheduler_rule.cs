/*
 * Maps task_scheduler_rule rows for EF Core under the string key TASK_SCHEDULER_RULE_ID. EF Core
 * does not generate string keys, so callers must supply it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_scheduler_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_SCHEDULER_RULE_ID))]
    [Table("task_scheduler_rule")]
    public partial class task_scheduler_rule
    {
        public string CONSTRAINTS_ID { get; set; }
        public string TASK_SCHEDULER_RULE_ID { get; set; }
        /// <summary>
        /// Held as text, so filters compare strings rather than booleans.
        /// </summary>
        public string IS_ACTIVE { get; set; }
        public string TASK_GROUP { get; set; }
        public string TASK_ISSUED_MODE { get; set; }
        public string TASK_SCHEDULER_RULE_NAME { get; set; }
    }
}
