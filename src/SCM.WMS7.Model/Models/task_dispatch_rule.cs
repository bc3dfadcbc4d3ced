/*
 * Maps the task_dispatch_rule table for Entity Framework Core with TASK_DISPATCH_RULE_ID as the
 * key. The task_dispatch_rule_detail and task_dispatch_rule_detail_sort rows carry the same value
 * as a plain column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_dispatch_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_DISPATCH_RULE_ID))]
    [Table("task_dispatch_rule")]
    public partial class task_dispatch_rule
    {
        public string PASSAGE_ID { get; set; }
        public string TASK_DISPATCH_RULE_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TASK_DISPATCH_RULE_NAME { get; set; }
    }
}
