using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_class_rule_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(ID))]
    [Table("sku_class_rule_detail")]
    public partial class sku_class_rule_detail
    {
        public string ID { get; set; }
        public decimal LAST_DAYS { get; set; }
        public string OWNER_ID { get; set; }
    }
}
