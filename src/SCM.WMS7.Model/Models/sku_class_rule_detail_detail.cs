/*
 * Maps sku_class_rule_detail_detail rows keyed by SKU_CLASS_RULE_DETAIL_ID alone, so each key
 * value stands for exactly one row holding an owner, a RULE_ID and a SHELF_LIFE_RULE_ID.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_class_rule_detail_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_CLASS_RULE_DETAIL_ID))]
    [Table("sku_class_rule_detail_detail")]
    public partial class sku_class_rule_detail_detail
    {
        public string OWNER_ID { get; set; }
        public string RULE_ID { get; set; }
        public string SHELF_LIFE_RULE_ID { get; set; }
        public string SKU_CLASS_RULE_DETAIL_ID { get; set; }
    }
}
