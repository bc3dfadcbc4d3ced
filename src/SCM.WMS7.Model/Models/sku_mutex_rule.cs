using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_mutex_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_MUTEX_RULE_ID))]
    [Table("sku_mutex_rule")]
    public partial class sku_mutex_rule
    {
        public string IS_ACTIVE { get; set; }
        public string SKU_MUTEX_RULE_ID { get; set; }
        public string SKU_MUTEX_RULE_NAME { get; set; }
    }
}
