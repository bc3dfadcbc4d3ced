using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table replenishment_setting_adj: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("replenishment_setting_adj")]
    public partial class replenishment_setting_adj
    {
        public string GUID { get; set; }
        public string NEW_LOC { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
    }
}
