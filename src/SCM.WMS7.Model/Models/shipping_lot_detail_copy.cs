using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table shipping_lot_detail_copy: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("shipping_lot_detail_copy")]
    public partial class shipping_lot_detail_copy
    {
        public decimal PICKED_QTY { get; set; }
        public decimal STOCKUP_LINE_ID { get; set; }
    }
}
