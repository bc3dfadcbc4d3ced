/*
 * Maps one row of device_interactive_task_rbak for Entity Framework Core. It has the same five
 * columns and the same composite key as device_interactive_task_resp.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table device_interactive_task_rbak: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(DEVICE_INTERACTIVE_TASK_ID), nameof(LINE_ID))]
    [Table("device_interactive_task_rbak")]
    public partial class device_interactive_task_rbak
    {
        public DateTime? CREATED_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public int EXECUTE_STATUS { get; set; }
        /// <summary>
        /// Second part of the composite key after DEVICE_INTERACTIVE_TASK_ID, so one task id may
        /// own many rows told apart by this number.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string RESPONSE_MESSAGE { get; set; }
    }
}
