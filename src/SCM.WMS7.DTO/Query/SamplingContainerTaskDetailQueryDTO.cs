using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A sampling task line: SamplingContainerService.SearchDetails answers sampling_container_task_detail rows as this DTO and SamplingContainerTaskService maps it back onto the row it saves, so it carries the table's columns.</summary>
    public class SamplingContainerTaskDetailQueryDTO
    {
        public string OWNER_ID { get; set; }
        public decimal? SAMPLING_SKU_QTY { get; set; }
        public string SAMPLING_TYPE { get; set; }
        public string SKU_ID { get; set; }
        public string DETAIL_COLLECTION_TYPE { get; set; }
        public string GUID { get; set; }
        public decimal? QTY_EACH { get; set; }
        public string ROW_VERSION { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
        public string SKU_BARCODE { get; set; }
    }
}
