using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The view vinv_sku_query_hold: the columns the service layer reads and writes.</summary>
    [Keyless]
    [Table("vinv_sku_query_hold")]
    public partial class vinv_sku_query_hold
    {
        public decimal HOLD_QTY { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
