using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The sku_outbound_analysis row as the UI edits and lists it (registered against sku_outbound_analysis with AddModelDto in RegisterOraModel).
    /// </summary>
    public class SkuOutboundAnalysisQueryDTO
    {
        public DateTime? EXECUTE_TIME { get; set; }
        public string LOC_USAGE_SC { get; set; }
        public string PICK_TIME_RANGE { get; set; }
        public string REVIEWED_BY { get; set; }
        public DateTime? REVIEWED_DATE { get; set; }
        public string SKU_OUTBOUND_ANALYSIS_ID { get; set; }
        public int STATUS { get; set; }
        public string ZONE_ID { get; set; }
        public string AREA_ID { get; set; }
        public string INBOUND_TIME_RANGE { get; set; }
    }
}
