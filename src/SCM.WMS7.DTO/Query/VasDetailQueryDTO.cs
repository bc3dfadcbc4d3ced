/*
 * Holds a VAS order ID and a job status string, both null until set.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class VasDetailQueryDTO
    {
        public string JobStatus { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
