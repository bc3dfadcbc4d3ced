using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory_udf_adj: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinventory_udf_adj")]
    public partial class vinventory_udf_adj
    {
        public decimal? ADJ_QTY { get; set; }
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? DIFF_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
    }
}
