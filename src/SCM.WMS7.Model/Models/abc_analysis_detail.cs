/*
 * Maps one SKU's result within an analysis run, keyed by GUID and tied to its run by
 * ABC_ANALYSIS_ID, holding the measured volumes, their percentages, a weighting and a level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table abc_analysis_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(GUID))]
    [Table("abc_analysis_detail")]
    public partial class abc_analysis_detail
    {
        public string ABC_ANALYSIS_ID { get; set; }
        /// <summary>
        /// ABC_ANALYSIS_LEVEL and SEQ_NO are required decimals that read 0 when unset; every other
        /// measure may be null.
        /// </summary>
        public decimal ABC_ANALYSIS_LEVEL { get; set; }
        public decimal? ABC_WEIGHTING { get; set; }
        public string GUID { get; set; }
        public decimal? IK { get; set; }
        public decimal? IK_PERCENT { get; set; }
        public decimal? INBOUND_FREQUENCY { get; set; }
        public decimal? INBOUND_QTY { get; set; }
        public decimal? INVENTORY_ROTATION_PERCENT { get; set; }
        public string ORIGINAL_SKU_ABC { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICK_FREQUENCY { get; set; }
        public decimal? PICK_FREQUENCY_PERCENT { get; set; }
        public decimal? REP_FREQUENCY { get; set; }
        public decimal? REP_FREQUENCY_PERCENT { get; set; }
        public decimal SEQ_NO { get; set; }
        public decimal? SHIPPED_QTY { get; set; }
        public decimal? SHIPPED_QTY_PERCENT { get; set; }
        public string SKU_ID { get; set; }
        /// <summary>
        /// SKU_OWNER_ID is a separate column from OWNER_ID, and this type sets no rule between the
        /// two.
        /// </summary>
        public string SKU_OWNER_ID { get; set; }
    }
}
