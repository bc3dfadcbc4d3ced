/*
 * Names one VAS order by VAS_ORDER_ID only.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasPickAssignWorkEditDTO
    {
        public string VAS_ORDER_ID { get; set; }
    }
}
