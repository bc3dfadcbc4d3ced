/*
 * Reads rows of the v_inv_count_detail view as keyless, untracked objects. Each row is one count
 * line with its location, LPN, SKU, zone and on-hand quantity.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_count_detail: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_count_detail")]
    public partial class v_inv_count_detail
    {
        public string IC_DUDF2 { get; set; }
        public string INVCOUNT_DETAIL_TYPE { get; set; }
        public string INVCOUNT_ID { get; set; }
        /// <summary>
        /// A non-nullable int code, so filters compare numbers and every row must carry a value.
        /// </summary>
        public int INVCOUNT_STATUS_SC { get; set; }
        public string INVCOUNT_TASK_ID { get; set; }
        /// <summary>
        /// Non-nullable, so each line has a quantity even when it is zero.
        /// </summary>
        public decimal INV_QTY { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC { get; set; }
        public string LOC_GROUP { get; set; }
        public string LPN_ID { get; set; }
        public string SKU_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
