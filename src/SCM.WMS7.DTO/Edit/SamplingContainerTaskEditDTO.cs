using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class SamplingContainerTaskEditDTO
    {
        public string SAMPLING_CONTAINER_ID { get; set; }
        public string SAMPLING_TASK_ID { get; set; }
    }
}
