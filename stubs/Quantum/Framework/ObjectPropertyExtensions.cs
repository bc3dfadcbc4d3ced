// Stand-in for the maker's framework (Quantum.Framework), which can't be had: reading and writing a property by its
// name (target.SetValue(field, source.GetValue(field))).
namespace Quantum.Framework
{
    using global::System;
    using global::System.Reflection;

    public static class ObjectPropertyExtensions
    {
        /// <summary>The value of the named public property of obj; null when obj is null or has no such property.</summary>
        public static object GetValue(this object obj, string propertyName)
        {
            var property = Find(obj, propertyName);
            return property != null && property.CanRead ? property.GetValue(obj) : null;
        }

        /// <summary>
        /// Sets the named public property of obj to value, converted to the property's type (null to a non-nullable
        /// value type is skipped); nothing happens when obj is null or has no such writable property.
        /// </summary>
        public static void SetValue(this object obj, string propertyName, object value)
        {
            var property = Find(obj, propertyName);
            if (property == null || !property.CanWrite)
                return;
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value == null)
            {
                if (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    property.SetValue(obj, null);
                return;
            }
            if (!type.IsInstanceOfType(value))
                value = type.IsEnum ? Enum.Parse(type, value.ToString(), true) : Convert.ChangeType(value, type, global::System.Globalization.CultureInfo.InvariantCulture);
            property.SetValue(obj, value);
        }

        /// <summary>Same as <see cref="SetValue"/> (the name some callers use).</summary>
        public static void SetProperty(this object obj, string propertyName, object value)
        {
            SetValue(obj, propertyName, value);
        }

        private static PropertyInfo Find(object obj, string propertyName)
        {
            if (obj == null || string.IsNullOrEmpty(propertyName))
                return null;
            return obj.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
        }
    }
}
