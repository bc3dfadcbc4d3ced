using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_sku: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_sku")]
    public partial class vinv_sku
    {
        public decimal INV_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public decimal? STOCKUP_QTY { get; set; }
    }
}
