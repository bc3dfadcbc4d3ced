using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A sampling ratio row: SamplingRatioService answers sampling_ratio rows as this DTO and its import maps it onto the rows it saves, so it carries the table's columns.</summary>
    public class SamplingRatioQueryDTO
    {
        public string LOGICAL_WH_ID { get; set; }
        public int SAMPLING_RATIO_COEFFICIENT { get; set; }
        public string ID { get; set; }
    }
}
