/*
 * Returns the first of the given types, in argument order, that has a public property with the
 * given name, or null.
 */
using System;
using System.Reflection;

namespace SCM.WMS7.Service.Tools
{
    public class TypeFind
    {
        public Type Find(string propName, params Type[] types)
        {
            foreach (var type in types)
            {
                if (type.GetProperty(propName) != null)
                {
                    return type;
                }
            }
            return null;
        }
    }
}
