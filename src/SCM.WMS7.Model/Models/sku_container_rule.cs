/*
 * Maps the sku_container_rule header keyed by SKU_CONTAINER_RULE_ID. Its detail, order-filter and
 * SKU-filter rows point back by that id, and no navigation properties tie them together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_container_rule: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_CONTAINER_RULE_ID))]
    [Table("sku_container_rule")]
    public partial class sku_container_rule
    {
        public string IS_ACTIVE { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string SKU_CONTAINER_RULE_ID { get; set; }
        public string SKU_CONTAINER_RULE_NAME { get; set; }
    }
}
