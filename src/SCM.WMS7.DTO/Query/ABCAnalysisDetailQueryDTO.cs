using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_abc_analysis_detail row as the UI edits and lists it (registered against v_abc_analysis_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ABCAnalysisDetailQueryDTO
    {
        public string ABC_ANALYSIS_ID { get; set; }
        public decimal ABC_ANALYSIS_LEVEL { get; set; }
        public string ORIGINAL_SKU_ABC { get; set; }
        public decimal SEQ_NO { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
    }
}
