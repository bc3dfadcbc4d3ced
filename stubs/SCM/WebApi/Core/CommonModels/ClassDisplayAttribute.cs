// Stand-in for another system of the suite (SCM.WebApi.Core.CommonModels), which can't be had: declared from its uses in src/.
using System;

namespace SCM.WebApi.Core.CommonModels
{
    /// <summary>Marks whether a web API class is shown in the API listing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ClassDisplayAttribute : Attribute
    {
        public bool IsDisplay { get; set; }
    }
}
