/*
 * Maps the task_assign_rule_set table for Entity Framework Core with one row per
 * TASK_ASSIGN_RULE_ID, holding its name, its type and an IS_ACTIVE string flag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_assign_rule_set: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_ASSIGN_RULE_ID))]
    [Table("task_assign_rule_set")]
    public partial class task_assign_rule_set
    {
        public string IS_ACTIVE { get; set; }
        /// <summary>
        /// Same column name as the rule key used by task_assign_rule_detail and
        /// task_assign_rule_set_detail.
        /// </summary>
        public string TASK_ASSIGN_RULE_ID { get; set; }
        public string TASK_ASSIGN_TYPE { get; set; }
        public string TASK_ASSIGN_RULE_NAME { get; set; }
    }
}
