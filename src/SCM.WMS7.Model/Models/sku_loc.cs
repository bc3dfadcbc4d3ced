/*
 * Maps per-SKU location settings keyed by OWNER_ID and then SKU_ID, so each owner's SKU has at
 * most one row. WH_ID is not part of the key, so rows are not split by warehouse.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_loc: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID))]
    [Table("sku_loc")]
    public partial class sku_loc
    {
        public string ASSIGN_LOC_RULE { get; set; }
        public string LAST_IN_LOC { get; set; }
        public string LAST_PICK_LOC { get; set; }
        public string LAST_PT_LOC { get; set; }
        public string LOC_TYPE { get; set; }
        public string OWNER_ID { get; set; }
        public string ROTATION { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// SKU_PRIORITY is a non-nullable decimal, so a NULL in the column fails when the row is
        /// read, and a new entity holds 0 until it is set.
        /// </summary>
        public decimal SKU_PRIORITY { get; set; }
        public string SKU_TOP { get; set; }
        public string SKU_UOM { get; set; }
        public string SMALLEST_CASE { get; set; }
        public string TAG_NO { get; set; }
        public string WH_ID { get; set; }
    }
}
