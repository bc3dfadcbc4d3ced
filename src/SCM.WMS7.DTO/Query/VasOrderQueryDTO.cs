using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasOrderQueryDTO
    {
        public string VAS_ORDER_ID { get; set; }
        public int VAS_STATUS_SC { get; set; }
        public string VAS_UDF1 { get; set; }
        public string VAS_UDF2 { get; set; }
    }
}
