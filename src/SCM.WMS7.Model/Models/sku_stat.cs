using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_stat: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_ID))]
    [Table("sku_stat")]
    public partial class sku_stat
    {
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public DateTime? STAT_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
