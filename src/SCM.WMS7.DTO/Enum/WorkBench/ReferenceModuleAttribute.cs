using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Enum.WorkBench
{
    /// <summary>Names the module (SCM.WMS7.DTO.Enum.Module) a workbench task dimension belongs to.</summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class ReferenceModuleAttribute : Attribute
    {
        public ReferenceModuleAttribute()
        {
        }

        public ReferenceModuleAttribute(Module moudule)
        {
            Moudule = moudule;
        }

        public Module? Moudule { get; set; }
    }
}
