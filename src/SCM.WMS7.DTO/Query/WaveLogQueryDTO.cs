using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The wave_log row as the UI edits and lists it (registered against wave_log with AddModelDto in RegisterOraModel).
    /// </summary>
    public class WaveLogQueryDTO
    {
        public string TRANSACTION_ID { get; set; }
        public DateTime? WAVE_EXECUTE_DATE { get; set; }
        public decimal WAVE_GEN_ORDER_COUNT { get; set; }
        public string WAVE_IDENTITY { get; set; }
        public decimal WAVE_QUERY_ORDER_COUNT { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WAVE_TEMPLATE_NAME { get; set; }
        public string WH_ID { get; set; }
    }
}
