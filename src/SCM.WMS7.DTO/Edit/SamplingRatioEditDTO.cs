using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    /// <summary>The sampling ratio form: SamplingRatioService.Save maps it onto the sampling_ratio it saves and GetById answers that row as it, so it carries the table's columns.</summary>
    public class SamplingRatioEditDTO
    {
        public string ID { get; set; }
        public string LOGICAL_WH_ID { get; set; }
        public int SAMPLING_RATIO_COEFFICIENT { get; set; }
    }
}
