using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_key_lot: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(KEY_LOT))]
    [Table("inv_key_lot")]
    public partial class inv_key_lot
    {
        public decimal INV_QTY { get; set; }
        public string KEY_LOT { get; set; }
    }
}
