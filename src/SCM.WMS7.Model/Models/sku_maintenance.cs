/*
 * Maps one maintenance row per owner and SKU, keyed on OWNER_ID and then SKU_ID.
 * SKU_MAINTENANCE_STATUS_SC is a non-nullable int, so a new row holds 0 until it is set.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_maintenance: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID))]
    [Table("sku_maintenance")]
    public partial class sku_maintenance
    {
        public string AUDITED_BY { get; set; }
        public DateTime? AUDITED_DATE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public int SKU_MAINTENANCE_STATUS_SC { get; set; }
    }
}
