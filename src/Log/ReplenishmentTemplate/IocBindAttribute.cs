using System;

namespace SCM.WMS7.Service.Log.ReplenishmentTemplate
{
    /// <summary>
    /// Names the binding a service class is registered under.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IocBindAttribute : Attribute
    {
        public IocBindAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
