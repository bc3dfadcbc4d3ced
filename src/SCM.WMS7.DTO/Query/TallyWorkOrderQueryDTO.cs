using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TallyWorkOrderQueryDTO
    {
        public string PICK_BY { get; set; }
        public string PT_STATUS_SC { get; set; }
        public decimal? TOTAL_GROSS_WGT { get; set; }
        public decimal? TOTAL_NET_WGT { get; set; }
        public decimal? TOTAL_VOLUME { get; set; }
        public string WORK_ORDER_ID { get; set; }
    }
}
