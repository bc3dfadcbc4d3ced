using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class TallyWorkPackingPlanEditDTO
    {
        public string CASE_ID { get; set; }
        public string CASE_TYPE { get; set; }
        public string CREATE_MODE { get; set; }
        public string GUID { get; set; }
        public string IS_CHILD_CASE_ID { get; set; }
        public string PARENT_ID { get; set; }
        public int SEQ_NO { get; set; }
        public string WORK_ORDER_ID { get; set; }
    }
}
