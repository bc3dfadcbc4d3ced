using System;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO.Exp
{
    /// <summary>
    /// Marks an API method whose calls are logged under a log category.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ApiMethodLogAttribute : Attribute
    {
        public ApiMethodLogAttribute()
        {
        }

        public ApiMethodLogAttribute(LogCategory category)
        {
            Category = category;
        }

        public LogCategory Category { get; }
    }
}
