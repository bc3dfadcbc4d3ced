/*
 * Maps the SKUs that a container rule lists, keyed by GUID. The key is not the rule-and-SKU pair,
 * so it does not block the same owner and SKU from appearing twice under one rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_container_rule_sku_filter: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("sku_container_rule_sku_filter")]
    public partial class sku_container_rule_sku_filter
    {
        public string GUID { get; set; }
        public int LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
