/*
 * Maps one row of device_task_rule_detail for Entity Framework Core, keyed on DEVICE_TASK_RULE_ID
 * together with LINE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table device_task_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DEVICE_TASK_RULE_ID), nameof(LINE_ID))]
    [Table("device_task_rule_detail")]
    public partial class device_task_rule_detail
    {
        public string CARRY_RULE_ID { get; set; }
        /// <summary>
        /// First key part. One rule id can hold several lines, each told apart by LINE_ID.
        /// </summary>
        public string DEVICE_TASK_RULE_ID { get; set; }
        public decimal LINE_ID { get; set; }
        public string MODULE { get; set; }
        public string TASK_EXECUTE_MODE { get; set; }
        public string TASK_ISSUED_MODE { get; set; }
        public string TASK_MERGE_STATUS { get; set; }
        /// <summary>
        /// Nullable decimal, so a line may have no priority at all; code that sorts on it has to
        /// place the null values somewhere.
        /// </summary>
        public decimal? TASK_PRIORITY { get; set; }
        public string TASK_PUSH_MODE { get; set; }
        public string ORDER_CONSTRAINTS_ID { get; set; }
    }
}
