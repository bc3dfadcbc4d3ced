using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class WavePickTaskEditDTO
    {
        public string ASSIGN_BY { get; set; }
        public DateTime? ASSIGN_DATE { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string TASK_ID { get; set; }
        public string TASK_STATUS { get; set; }
        public string WAVE_ID { get; set; }
        public string PICK_TASK_TYPE { get; set; }
    }
}
