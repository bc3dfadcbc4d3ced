using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveTemplateQueryDTO
    {
        public string WAVE_TEMPLATE_ID { get; set; }
        public decimal? PRIOR_PICK_SKU_COUNT { get; set; }
    }
}
