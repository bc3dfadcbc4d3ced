using System;

namespace SCM.WMS7.Service.Log.ReplenishmentTemplate
{
    /// <summary>
    /// The registration group (e.g. the database context) and module a service class belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IocGroupAttribute : Attribute
    {
        public IocGroupAttribute(string group, string module)
        {
            Group = group;
            Module = module;
        }

        public string Group { get; }

        public string Module { get; }
    }
}
