using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WaveTemplateRotationEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
