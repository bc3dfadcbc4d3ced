/*
 * Names one VAS order line by its order id and a nullable LINE_ID.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasOrderDetailAllocateEditDTO
    {
        public decimal? LINE_ID { get; set; }
        public string VAS_ORDER_ID { get; set; }
    }
}
