using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WaveTemplateRotationEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }

        // The columns of wave_template_rotation that the DTO lacked (it is mapped onto the row or filled from it).
        public decimal EXECUTE_SEQ_NO { get; set; }
        public string IS_ACTIVE { get; set; }
        public string SORT_MODE_SC { get; set; }
        public string WAVE_SORT_FIELD { get; set; }
    }
}
