using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WaveEditDTO
    {
        public string CARRIER_ID { get; set; }
        public string CARRIER_NAME { get; set; }
        public string IS_ALLOCATE_WAYBILL { get; set; }
        public string IS_PRINT_ORDERDETAIL { get; set; }
        public string IS_PRINT_ORDERINVOICE { get; set; }
        public string IS_PRINT_WAYBILL { get; set; }
        public string PRINT_POINT_ID { get; set; }
        public string PRINT_POINT_NAME { get; set; }
        public string TASK_ISSUE_MARK { get; set; }
        public string WAVE_ID { get; set; }
        public string WAVE_STATUS_SC { get; set; }
        public string WAVE_TEMPLATE_ID { get; set; }
    }
}
