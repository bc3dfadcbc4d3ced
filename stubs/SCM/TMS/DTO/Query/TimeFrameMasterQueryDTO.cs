// Stand-in for another system of the suite (SCM.TMS.DTO.Query), which can't be had: declared from its uses in src/.
using System;

namespace SCM.TMS.DTO.Query
{
    public class TimeFrameMasterQueryDTO
    {
        public string TIME_FRAME_NAME { get; set; }
        public string REMARK { get; set; }
        public string LAST_UPDATED_BY { get; set; }
        public DateTime? LAST_UPDATED_DTTM { get; set; }
        public string TIME_FRAME_ID { get; set; }
    }
}
