using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WaveQueryDTO
    {
        public DateTime? CREATED_DATE { get; set; }
        public bool IS_HAVE_SUIT { get; set; }
        public string OWNER_ID { get; set; }
        public string WAVE_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
        public string WAVE_STATUS_SC { get; set; }
        public string WAVE_STATUS_SC_DESC { get; set; }
    }
}
