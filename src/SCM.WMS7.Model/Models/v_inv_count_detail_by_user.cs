/*
 * Reads rows of the v_inv_count_detail_by_user view as keyless, untracked objects, linking count
 * tasks to ASSIGN_BY with their area, zone and LPN.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_count_detail_by_user: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_count_detail_by_user")]
    public partial class v_inv_count_detail_by_user
    {
        /// <summary>
        /// Nullable int, so ordering by it must place rows with no sequence somewhere explicit.
        /// </summary>
        public int? AREA_GAIN_SEQ { get; set; }
        public string AREA_ID { get; set; }
        public string ASSIGN_BY { get; set; }
        public string INVCOUNT_DETAIL_TYPE { get; set; }
        public string INVCOUNT_ID { get; set; }
        public int INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TASK_ID { get; set; }
        public string LPN_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
