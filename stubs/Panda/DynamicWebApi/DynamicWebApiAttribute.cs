// Stand-in for the Panda.DynamicWebApi library (no registry serves it): marks a class or method as
// served over HTTP by the host, or, with false, keeps it (or every class implementing the marked
// interface) off the web API.
using System;

namespace Panda.DynamicWebApi.Attributes
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface | AttributeTargets.Method, Inherited = true)]
    public class DynamicWebApiAttribute : Attribute
    {
        public DynamicWebApiAttribute()
        {
        }

        public DynamicWebApiAttribute(bool isDynamicWebApi)
        {
            IsDynamicWebApi = isDynamicWebApi;
        }

        public bool IsDynamicWebApi { get; set; } = true;
    }
}
