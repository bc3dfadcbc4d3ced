using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SamplingContainerDetailDto
    {
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SAMPLING_DIFF_REASON { get; set; }
    }
}
