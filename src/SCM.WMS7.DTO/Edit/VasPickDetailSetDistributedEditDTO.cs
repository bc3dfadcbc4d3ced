/*
 * Carries only a bool FLAG, which is false when unset.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class VasPickDetailSetDistributedEditDTO
    {
        public bool FLAG { get; set; }
    }
}
