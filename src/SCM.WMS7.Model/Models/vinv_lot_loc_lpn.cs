using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_lot_loc_lpn: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_lot_loc_lpn")]
    public partial class vinv_lot_loc_lpn
    {
        public decimal INV_DAYS { get; set; }
        public decimal INV_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
