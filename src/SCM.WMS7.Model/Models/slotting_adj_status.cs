/*
 * Maps the slotting_adj_status table for Entity Framework Core. Each row has a GUID key and
 * carries a SLOTTING_ADJ_ID, a numeric STATUS with its STATUS_NAME text, who executed it, and
 * begin and end times.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table slotting_adj_status: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("slotting_adj_status")]
    public partial class slotting_adj_status
    {
        public string EXECUTE_BY { get; set; }
        /// <summary>
        /// EXECUTE_B_DATE and EXECUTE_E_DATE are both nullable, so a row can exist with neither
        /// time set.
        /// </summary>
        public DateTime? EXECUTE_B_DATE { get; set; }
        public DateTime? EXECUTE_E_DATE { get; set; }
        public string GUID { get; set; }
        /// <summary>
        /// A non-nullable decimal, so it is 0 when unset.
        /// </summary>
        public decimal SEQ_NO { get; set; }
        public string SLOTTING_ADJ_ID { get; set; }
        public int STATUS { get; set; }
        public string STATUS_NAME { get; set; }
    }
}
