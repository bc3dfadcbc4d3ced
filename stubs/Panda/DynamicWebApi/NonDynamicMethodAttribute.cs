// Stand-in for the Panda.DynamicWebApi library (no registry serves it): keeps one public method of a
// served class off the web API.
using System;

namespace Panda.DynamicWebApi.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class NonDynamicMethodAttribute : Attribute
    {
    }
}
