using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingRatioQueryDTO
    {
        public string LOGICAL_WH_ID { get; set; }
        public int SAMPLING_RATIO_COEFFICIENT { get; set; }
    }
}
