/*
 * Carries only an int STATUS_SC, which reads 0 when unset.
 */
using SCM.WMS7.DTO.Enum;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasPickDetailAssignWorkEditDTO
    {
        public int STATUS_SC { get; set; }
    }
}
