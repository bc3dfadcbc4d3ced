/*
 * Maps inv_sku_loc through EF Core with a composite key of OWNER_ID, SKU_ID and LOC. Owner A with
 * SKU X at location L1 is therefore one row, whatever its LOT.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table inv_sku_loc: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(OWNER_ID), nameof(SKU_ID), nameof(LOC))]
    [Table("inv_sku_loc")]
    public partial class inv_sku_loc
    {
        /// <summary>
        /// ALLOCATED_QTY, PICKED_QTY, PUTAWAY_QTY and TAKEUP_QTY are non-null and start at 0.
        /// INV_QTY alone is nullable.
        /// </summary>
        public decimal ALLOCATED_QTY { get; set; }
        public decimal? INV_QTY { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal PICKED_QTY { get; set; }
        public decimal PUTAWAY_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public decimal TAKEUP_QTY { get; set; }
    }
}
