using System;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.DTO.Exp
{
    /// <summary>
    /// Marks a method whose calls are logged under a log category, with the business name and the
    /// index of the argument that carries the business id.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class _MethodLogAttribute : Attribute
    {
        public _MethodLogAttribute()
        {
        }

        public _MethodLogAttribute(LogCategory category)
        {
            Category = category;
        }

        public LogCategory Category { get; }

        public string BusinessName { get; set; }

        public int BusinessIdParamterIndex { get; set; }
    }
}
