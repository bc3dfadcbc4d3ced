using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_putaway: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID), nameof(LOC))]
    [Table("sku_putaway")]
    public partial class sku_putaway
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
