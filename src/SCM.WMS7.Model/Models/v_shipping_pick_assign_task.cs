/*
 * Maps the v_shipping_pick_assign_task view for EF Core queries only. It holds pick, order, wave
 * and assignment columns, and rows are never change-tracked.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_shipping_pick_assign_task: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_shipping_pick_assign_task")]
    public partial class v_shipping_pick_assign_task
    {
        public string PICK_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WAVE_ID { get; set; }
        /// <summary>
        /// Both IS_ASSIGN and ASSIGN_BY are plain strings that may be null.
        /// </summary>
        public string IS_ASSIGN { get; set; }
        public string ASSIGN_BY { get; set; }
    }
}
