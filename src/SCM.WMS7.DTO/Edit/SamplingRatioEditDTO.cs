using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SamplingRatioEditDTO
    {
        public string ID { get; set; }
        public string LOGICAL_WH_ID { get; set; }
    }
}
