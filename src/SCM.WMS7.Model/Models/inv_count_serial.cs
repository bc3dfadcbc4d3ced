/*
 * Maps counted serial numbers to inv_count_serial keyed by INVCOUNT_SERIAL_ID alone, so SERIAL_NO
 * is an ordinary column and nothing in the mapping stops one serial from appearing in several
 * rows. Each row keeps separate user, date and task columns for the first count and for the
 * recount.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_count_serial: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(INVCOUNT_SERIAL_ID))]
    [Table("inv_count_serial")]
    public partial class inv_count_serial
    {
        public string CARTON_NUMBER { get; set; }
        public string CASE_ID { get; set; }
        public string COUNTED_FST_BY { get; set; }
        public DateTime? COUNTED_FST_DATE { get; set; }
        public string COUNTED_REC_BY { get; set; }
        public DateTime? COUNTED_REC_DATE { get; set; }
        public string FST_TASK_ID { get; set; }
        public string INVCOUNT_DETAIL_TYPE { get; set; }
        public string INVCOUNT_ID { get; set; }
        public string INVCOUNT_SERIAL_ID { get; set; }
        /// <summary>
        /// Non-nullable int, so a new row has status 0 until it is set.
        /// </summary>
        public int INVCOUNT_STATUS_SC { get; set; }
        public string IS_ADD { get; set; }
        public string IS_DIFF { get; set; }
        public string IS_WITHOUT_OVERAGE { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string REC_TASK_ID { get; set; }
        /// <summary>
        /// Not part of the key, so lookups by serial go through this ordinary column.
        /// </summary>
        public string SERIAL_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
