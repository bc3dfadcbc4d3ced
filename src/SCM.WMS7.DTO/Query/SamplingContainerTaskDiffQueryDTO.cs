using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerTaskDiffQueryDTO
    {
        public string GUID { get; set; }
        public string SAMPLING_DIFF_REASON { get; set; }
    }
}
