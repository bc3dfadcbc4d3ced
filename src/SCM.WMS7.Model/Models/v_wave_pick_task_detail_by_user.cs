/*
 * Maps the keyless view v_wave_pick_task_detail_by_user. Each row is a flat set of task, SKU, LPN
 * and quantity values that EF Core reads untracked, so two identical rows come back as separate
 * objects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_wave_pick_task_detail_by_user: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_wave_pick_task_detail_by_user")]
    public partial class v_wave_pick_task_detail_by_user
    {
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        /// <summary>
        /// PACK_QTY and PICKED_QTY are decimal?, so a NULL reads as null rather than 0. Any
        /// arithmetic on them gives null unless the caller supplies a default: 5 plus null is null.
        /// </summary>
        public decimal? PACK_QTY { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string PICK_TASK_TYPE { get; set; }
        public string REPLENISHMENT_TASK_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string TASK_ID { get; set; }
        public string TASK_STATUS { get; set; }
        public string WAVE_PICK_TASK_UDF9 { get; set; }
    }
}
