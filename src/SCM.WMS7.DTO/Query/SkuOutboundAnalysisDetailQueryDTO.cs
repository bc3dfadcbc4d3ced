/*
 * Carries per-SKU, per-location outbound figures under one SKU_OUTBOUND_ANALYSIS_ID: the last
 * inbound date, and picked quantities and IK values over the past 7, 21, 30, 60 and 90 days.
 */
using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_outbound_analysis_detail row as the UI edits and lists it (registered against sku_outbound_analysis_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuOutboundAnalysisDetailQueryDTO
    {
        public DateTime? LAST_INBOUND_DATE { get; set; }
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string SKU_OUTBOUND_ANALYSIS_ID { get; set; }
        /// <summary>
        /// Each window is its own nullable field, so a missing window stays null; nothing here
        /// checks that longer windows hold at least the shorter ones' quantities.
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
