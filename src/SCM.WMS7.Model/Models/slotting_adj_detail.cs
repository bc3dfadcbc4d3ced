/*
 * Maps one line of the slotting_adj_detail table for Entity Framework Core with GUID as the key.
 * SLOTTING_ADJ_ID and LINE_ID tie the line to its header by value but are not part of the key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table slotting_adj_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("slotting_adj_detail")]
    public partial class slotting_adj_detail
    {
        public string ABC { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        /// <summary>
        /// LOC and TO_LOC are separate strings, and nothing here requires them to differ.
        /// </summary>
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SLOTTING_ADJ_ID { get; set; }
        /// <summary>
        /// Each line keeps its own status apart from the header's SLOTTING_ADJ_STATUS, so the two
        /// can differ. Both are ints that are 0 when unset.
        /// </summary>
        public int SLOTTING_ADJ_STATUS { get; set; }
        public string TO_LOC { get; set; }
        public string LOC_ABC_SC { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string SKU_NAME { get; set; }
    }
}
