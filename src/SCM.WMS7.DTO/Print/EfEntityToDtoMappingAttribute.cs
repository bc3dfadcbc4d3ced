using System;

namespace SCM.WMS7.DTO.Print
{
    /// <summary>Names the DTO types that are built from the entity it marks.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class EfEntityToDtoMappingAttribute : Attribute
    {
        public EfEntityToDtoMappingAttribute(params Type[] dtoTypes)
        {
            DtoTypes = dtoTypes ?? new Type[0];
        }

        public Type[] DtoTypes { get; set; }
    }
}
