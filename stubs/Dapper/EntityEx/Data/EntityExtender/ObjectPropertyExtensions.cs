// Stand-in for the outside library Dapper.EntityEx (namespace Dapper.EntityEx.Data.EntityExtender), which no
// registry serves: declared from its uses in src/. Reads a public property of any object by its name.
using System.Reflection;

namespace Dapper.EntityEx.Data.EntityExtender
{
    public static class ObjectPropertyExtensions
    {
        /// <summary>The value of the object's public instance property of that name; null when the object or the property is missing.</summary>
        public static object GetPropertyValue(this object obj, string propertyName)
        {
            if (obj == null || string.IsNullOrEmpty(propertyName))
                return null;
            var property = obj.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            return property?.GetValue(obj);
        }
    }
}
