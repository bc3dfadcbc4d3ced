/*
 * Reads rows of the v_device_task_resp view as keyless, untracked objects: one response message
 * per device task line, with its status and time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_device_task_resp: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_device_task_resp")]
    public partial class v_device_task_resp
    {
        public DateTime? CREATED_DATE { get; set; }
        public string DEVICE_INTERACTIVE_TASK_ID { get; set; }
        public int EXECUTE_STATUS { get; set; }
        /// <summary>
        /// Non-nullable decimal line number; together with DEVICE_INTERACTIVE_TASK_ID it identifies
        /// a response.
        /// </summary>
        public decimal LINE_ID { get; set; }
        public string RESPONSE_MESSAGE { get; set; }
    }
}
