/*
 * Maps the header of a location optimize adjustment keyed by SKU_PIECE_LOC_OPTIMIZE_ADJ_ID,
 * holding the ABC analysis date range, area, zone and class. Its detail and status rows carry the
 * same id.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_piece_loc_optimize_adj: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_PIECE_LOC_OPTIMIZE_ADJ_ID))]
    [Table("sku_piece_loc_optimize_adj")]
    public partial class sku_piece_loc_optimize_adj
    {
        public DateTime? ABC_ANALYSIS_END_DATE { get; set; }
        public DateTime? ABC_ANALYSIS_START_DATE { get; set; }
        public string ABC_RULE_ID { get; set; }
        public string AREA_ID { get; set; }
        /// <summary>
        /// EXECUTE_STATUS is a non-nullable int, so a new header holds 0 until it is set.
        /// </summary>
        public int EXECUTE_STATUS { get; set; }
        public string SKU_CLASS { get; set; }
        public string SKU_PIECE_LOC_OPTIMIZE_ADJ_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
