using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_shelf_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_ID))]
    [Table("sku_shelf_rule")]
    public partial class sku_shelf_rule
    {
        public string OWNER_ID { get; set; }
        public string SHELF_LIFE_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
