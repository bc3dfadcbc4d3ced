/*
 * Maps the slotting_adj table for Entity Framework Core with SLOTTING_ADJ_ID as the key. The
 * slotting_adj_detail and slotting_adj_status rows carry the same column.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table slotting_adj: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SLOTTING_ADJ_ID))]
    [Table("slotting_adj")]
    public partial class slotting_adj
    {
        public string AREA_ID { get; set; }
        /// <summary>
        /// A non-nullable decimal, so it is 0 when unset.
        /// </summary>
        public decimal SKU_COUNT { get; set; }
        public string SKU_OUTBOUND_ANALYSIS_ID { get; set; }
        public string SLOTTING_ADJ_ID { get; set; }
        public string SLOTTING_ADJ_REASON { get; set; }
        /// <summary>
        /// A non-nullable int, so a new row saved without a status set gets 0.
        /// </summary>
        public int SLOTTING_ADJ_STATUS { get; set; }
        public string SLOTTING_EXTERNAL_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
