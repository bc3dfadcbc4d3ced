/*
 * Maps device_interactive_operation rows keyed by GUID. DEVICE_INTERACTIVE_TASK_ID is a plain
 * string column, so one task can have many operation rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table device_interactive_operation: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("device_interactive_operation")]
    public partial class device_interactive_operation
    {
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// Non-nullable int that defaults to 0 on a new row.
        /// </summary>
        public int OPERATION_STATUS_CODE { get; set; }
        public string WHOLE_LOG { get; set; }
    }
}
