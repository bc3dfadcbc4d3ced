/*
 * Reads rows of the v_inv_move_pick_detail view as keyless, untracked objects: move tasks with
 * their location, passage, target LPN and status.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_move_pick_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_move_pick_detail")]
    public partial class v_inv_move_pick_detail
    {
        public DateTime? CREATED_DATE { get; set; }
        public string EXTERNAL_MOVE_ID { get; set; }
        public string INV_MOVE_TASK_ID { get; set; }
        public string LOC { get; set; }
        /// <summary>
        /// A non-nullable int, while MOVE_TYPE_SC is a string, so the two codes are compared
        /// differently.
        /// </summary>
        public int MOVE_STATUS_SC { get; set; }
        public string MOVE_TYPE_SC { get; set; }
        public decimal? PASSAGE { get; set; }
        public string TO_LPN_ID { get; set; }
    }
}
