/*
 * Maps the task_assign_rule_filter table for Entity Framework Core with the same key as
 * task_assign_rule_detail, TASK_ASSIGN_RULE_ID plus LINE_ID. One rule line therefore has at most
 * one filter row.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_assign_rule_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(TASK_ASSIGN_RULE_ID), nameof(LINE_ID))]
    [Table("task_assign_rule_filter")]
    public partial class task_assign_rule_filter
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOGIC { get; set; }
        /// <summary>
        /// A non-nullable int, 0 when unset, held next to the string OPERATOR and LOGIC columns.
        /// </summary>
        public int OPERATE_METHOD { get; set; }
        public string OPERATOR { get; set; }
        public string RULE_FIELD { get; set; }
        /// <summary>
        /// RULE_VALUE2 is a second, separate value column beside RULE_VALUE.
        /// </summary>
        public string RULE_VALUE { get; set; }
        public string RULE_VALUE2 { get; set; }
        public decimal SEQ_NO { get; set; }
        public string TASK_ASSIGN_RULE_ID { get; set; }
    }
}
