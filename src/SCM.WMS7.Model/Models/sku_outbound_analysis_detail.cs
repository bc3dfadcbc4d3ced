/*
 * Maps the per-location results of an outbound analysis, keyed by analysis id, OWNER_ID, SKU_ID
 * and LOC in that order. One analysis therefore holds at most one row per SKU per location.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The table sku_outbound_analysis_detail: the columns the service layer reads and writes.</summary>
    [PrimaryKey(nameof(SKU_OUTBOUND_ANALYSIS_ID), nameof(OWNER_ID), nameof(SKU_ID), nameof(LOC))]
    [Table("sku_outbound_analysis_detail")]
    public partial class sku_outbound_analysis_detail
    {
        public DateTime? LAST_INBOUND_DATE { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OUTBOUND_ANALYSIS_ID { get; set; }
        /// <summary>
        /// The PICKED_QTY and IK columns come in parallel sets with the suffixes 7, 21, 30, 60 and
        /// 90, and all of them are nullable. Nothing here computes them, and null means no value
        /// was stored, not zero.
        /// </summary>
        public decimal? PAST_DAY7_PICKED_QTY { get; set; }
        public decimal? PAST_DAY21_PICKED_QTY { get; set; }
        public decimal? PAST_DAY30_PICKED_QTY { get; set; }
        public decimal? PAST_DAY60_PICKED_QTY { get; set; }
        public decimal? PAST_DAY90_PICKED_QTY { get; set; }
        public decimal? PAST_DAY7_IK { get; set; }
        public decimal? PAST_DAY21_IK { get; set; }
        public decimal? PAST_DAY30_IK { get; set; }
        public decimal? PAST_DAY60_IK { get; set; }
        public decimal? PAST_DAY90_IK { get; set; }
    }
}
