using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class SamplingContainerTaskQueryDTO
    {
        public string CUSTOMER_ID { get; set; }
        public string CUSTOMER_NAME { get; set; }
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
        public int STATUS { get; set; }
    }
}
