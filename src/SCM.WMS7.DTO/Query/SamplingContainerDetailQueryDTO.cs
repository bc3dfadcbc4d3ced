using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerDetailQueryDTO
    {
        public decimal? LINE_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string PACK_ID { get; set; }
        public decimal? PACK_QTY { get; set; }
        public string SAMPCONTAINER_DUDF1 { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_RESULT { get; set; }
        public decimal? SAMPLING_SKU_QTY { get; set; }
        public decimal? SCONTAINER_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UOM_ID { get; set; }
        public decimal? VALUABLE_SKU_QTY { get; set; }
    }
}
