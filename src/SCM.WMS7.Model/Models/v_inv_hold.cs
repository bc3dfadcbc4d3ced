using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view v_inv_hold: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("v_inv_hold")]
    public partial class v_inv_hold
    {
        public decimal? AVAILABLE_QTY { get; set; }
        public DateTime? HOLD_DATE { get; set; }
        public int HOLD_DAYS { get; set; }
        public decimal? HOLD_QTY { get; set; }
    }
}
