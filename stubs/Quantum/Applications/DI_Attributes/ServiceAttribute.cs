// Stand-in for the maker's framework (Quantum.Applications.DI_Attributes), which can't be had: marks a class as a
// service registered under Name, switched on at run time by the setting named runtimeSwitch.
using System;

namespace Quantum.Applications.DI_Attributes
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class ServiceAttribute : Attribute
    {
        public ServiceAttribute(string runtimeSwitch = null)
        {
            RuntimeSwitch = runtimeSwitch;
        }

        public string Name { get; set; }

        public string RuntimeSwitch { get; }
    }
}
