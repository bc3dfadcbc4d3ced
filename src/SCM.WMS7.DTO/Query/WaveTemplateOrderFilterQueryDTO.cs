using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The wave_template_order_filter row as the UI edits and lists it (registered against wave_template_order_filter with AddModelDto in RegisterOraModel).
    /// </summary>
    public class WaveTemplateOrderFilterQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string WAVE_FILTER_FIELD { get; set; }
        public string WAVE_FILTER_TABLE { get; set; }
        public string WAVE_FILTER_VALUE { get; set; }
        public string WAVE_GROUP { get; set; }
        public string WAVE_LOGIC { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
