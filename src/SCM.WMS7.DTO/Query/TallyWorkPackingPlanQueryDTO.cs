using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class TallyWorkPackingPlanQueryDTO
    {
        public string CASE_ID { get; set; }
        public int WORK_STATUS { get; set; }
    }
}
