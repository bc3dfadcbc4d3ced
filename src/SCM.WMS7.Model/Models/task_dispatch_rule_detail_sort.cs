/*
 * Maps the task_dispatch_rule_detail_sort table for Entity Framework Core with GUID as the key.
 * Each row names a TABLE_NAME and FIELD with a SORT_SC setting for a dispatch rule line.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_dispatch_rule_detail_sort: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_dispatch_rule_detail_sort")]
    public partial class task_dispatch_rule_detail_sort
    {
        public string FIELD { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string SORT_SC { get; set; }
        public string TASK_DISPATCH_RULE_ID { get; set; }
        /// <summary>
        /// SORT_LINE_ID is non-nullable and 0 when unset. EXECUTE_SEQ_NO here is nullable, unlike
        /// the one in task_dispatch_rule_detail.
        /// </summary>
        public decimal SORT_LINE_ID { get; set; }
        public decimal? EXECUTE_SEQ_NO { get; set; }
        public string TABLE_NAME { get; set; }
    }
}
