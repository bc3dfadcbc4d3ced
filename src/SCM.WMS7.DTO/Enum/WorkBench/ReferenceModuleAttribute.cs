using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WorkBench
{
    public class ReferenceModuleAttribute
    {
        public string Moudule { get; set; }
    }
}
