/*
 * Maps task_generate_rule_detail rows for EF Core, keyed by GUID. Each row also holds a
 * TASK_GENERATION_RULE_ID, the key column of task_generate_rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table task_generate_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("task_generate_rule_detail")]
    public partial class task_generate_rule_detail
    {
        public string DATA_DEFAULT_RULE_ID { get; set; }
        public string DEVICE_TYPE { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string TASK_GENERATION_RULE_ID { get; set; }
        public string DEVICE_NAME { get; set; }
        public string DEVICE_TASK_TYPE { get; set; }
        /// <summary>
        /// A non-nullable decimal: a NULL in the column fails when EF Core reads the row, and an
        /// unset value is written as 0.
        /// </summary>
        public decimal PRIORITY { get; set; }
    }
}
