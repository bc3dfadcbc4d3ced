/*
 * Maps the keyless view v_wave_pick_task_list, one untracked summary row per task with customer,
 * pick area and case totals.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_wave_pick_task_list: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_wave_pick_task_list")]
    public partial class v_wave_pick_task_list
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string PICK_AREA { get; set; }
        public string TASK_ID { get; set; }
        /// <summary>
        /// TOTAL_CASE_QTY must be non-NULL to load, while TOTAL_PICK_CASE_QTY may be null, so code
        /// that combines the two has to handle the null.
        /// </summary>
        public decimal TOTAL_CASE_QTY { get; set; }
        public decimal? TOTAL_PICK_CASE_QTY { get; set; }
    }
}
