using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinventory_udf_hold: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinventory_udf_hold")]
    public partial class vinventory_udf_hold
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public decimal? HOLD_QTY { get; set; }
    }
}
