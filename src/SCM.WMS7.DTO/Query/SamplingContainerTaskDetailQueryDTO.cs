using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerTaskDetailQueryDTO
    {
        public string OWNER_ID { get; set; }
        public decimal? SAMPLING_SKU_QTY { get; set; }
        public string SAMPLING_TYPE { get; set; }
        public string SKU_ID { get; set; }
    }
}
