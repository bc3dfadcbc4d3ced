using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The wave_template_rotation row as the UI edits and lists it (registered against wave_template_rotation with AddModelDto in RegisterOraModel).
    /// </summary>
    public class WaveTemplateRotationQueryDTO
    {
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal LINE_ID { get; set; }
        public string SORT_MODE_SC { get; set; }
        public string WAVE_SORT_FIELD { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
