// Stand-in for the Panda.DynamicWebApi library (no registry serves it): marks a service class whose
// public methods the host serves as a web API controller.
using System;

namespace Panda.DynamicWebApi.Attributes
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public class DynamicWebApiControllerAttribute : DynamicWebApiAttribute
    {
    }
}
