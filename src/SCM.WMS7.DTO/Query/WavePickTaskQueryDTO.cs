using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class WavePickTaskQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string PICK_AREA { get; set; }
        public string TASK_ID { get; set; }
        public decimal TOTAL_CASE_QTY { get; set; }
        public decimal? TOTAL_PICK_CASE_QTY { get; set; }
    }
}
