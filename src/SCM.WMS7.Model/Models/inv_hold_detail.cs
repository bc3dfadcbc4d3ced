using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_hold_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(HOLD_ID), nameof(LINE_ID))]
    [Table("inv_hold_detail")]
    public partial class inv_hold_detail
    {
        public string HOLD_ID { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
