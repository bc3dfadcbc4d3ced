/*
 * Maps the keyless view v_wave_pick_task_cg to five string columns. EF Core returns its rows
 * untracked and with no key to tell them apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_wave_pick_task_cg: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_wave_pick_task_cg")]
    public partial class v_wave_pick_task_cg
    {
        public string ASSIGN_LOC_CONVERGE_MODE { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        /// <summary>
        /// WAVE_ID is a plain string, and nothing in this type ties it to another table.
        /// </summary>
        public string WAVE_ID { get; set; }
        public string WAVE_STATUS_SC { get; set; }
    }
}
