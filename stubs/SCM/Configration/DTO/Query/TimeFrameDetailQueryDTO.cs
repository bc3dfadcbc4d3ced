// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
using System;

namespace SCM.Configration.DTO.Query
{
    public class TimeFrameDetailQueryDTO
    {
        public string DAY_OF_WEEK { get; set; }
        public string LAST_UPDATED_BY { get; set; }
        public DateTime? LAST_UPDATED_DTTM { get; set; }
        public string TIME_FRAME_DETAIL_ID { get; set; }
        public string FROM_TIME { get; set; }
        public string TO_TIME { get; set; }
        public string REMARK { get; set; }
        public string TIME_DESC { get; set; }
        public string TIME_FRAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string TIME_FRAME_ID { get; set; }
    }
}
