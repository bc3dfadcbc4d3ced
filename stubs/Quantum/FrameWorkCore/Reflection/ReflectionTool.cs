// Stand-in for the maker's framework (Quantum.FrameWorkCore.Reflection), which can't be had: reflection
// with the per-type property lists cached (public instance properties, in declaration order).
namespace Quantum.FrameWorkCore.Reflection
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Concurrent;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;

    public static class ReflectionTool
    {
        private static readonly ConcurrentDictionary<Type, PropertyInfoSet> properties = new ConcurrentDictionary<Type, PropertyInfoSet>();
        private static readonly ConcurrentDictionary<Tuple<MemberInfo, Type>, Attribute> attributes = new ConcurrentDictionary<Tuple<MemberInfo, Type>, Attribute>();

        private static readonly ConcurrentDictionary<Tuple<MemberInfo, Type>, Attribute> registered = new ConcurrentDictionary<Tuple<MemberInfo, Type>, Attribute>();

        /// <summary>
        /// Gives <paramref name="member"/> an attribute at run time (it replaces one of the same type given
        /// before); <see cref="GetCustomAttributeEx{T}"/> finds it ahead of the declared ones.
        /// </summary>
        public static void RegisterAttribute(MemberInfo member, Attribute attribute)
        {
            if (member == null || attribute == null)
                throw new ArgumentNullException(member == null ? nameof(member) : nameof(attribute));
            registered[Tuple.Create(member, attribute.GetType())] = attribute;
        }

        /// <summary>Convert-value attributes found for a property, by the key the caller builds.</summary>
        public static readonly ConcurrentDictionary<string, Attribute> cacheConvertValue = new ConcurrentDictionary<string, Attribute>();

        /// <summary>The public instance properties of the type.</summary>
        public static PropertyInfoSet GetPropertyInfosFromCache(this Type type)
        {
            if (type == null)
                throw new ArgumentNullException(nameof(type));
            return properties.GetOrAdd(type, t => new PropertyInfoSet(t.GetProperties(BindingFlags.Public | BindingFlags.Instance)));
        }

        /// <summary>The public instance property of the type with the name (exact, else ignoring case); null when there is none.</summary>
        public static PropertyInfo GetPropertyInfoFromCache(this Type type, string name)
        {
            if (type == null || string.IsNullOrEmpty(name))
                return null;
            var set = GetPropertyInfosFromCache(type);
            return set.Find(name);
        }

        /// <summary>The value of the named property of the object; null when the object or the property is missing.</summary>
        public static object GetPropertyValue(string name, object obj)
        {
            if (obj == null)
                return null;
            var prop = GetPropertyInfoFromCache(obj.GetType(), name);
            return prop?.GetValue(obj);
        }

        /// <summary>
        /// The property's value of the object as text for display and comparison: dates as yyyy-MM-dd HH:mm:ss,
        /// decimals without trailing zeros, null as an empty string.
        /// </summary>
        public static string GetPropertyFormatValue(this PropertyInfo property, object obj)
        {
            if (property == null || obj == null)
                return string.Empty;
            var value = property.GetValue(obj);
            switch (value)
            {
                case null:
                    return string.Empty;
                case DateTime d:
                    return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case decimal m:
                    return m.ToString("0.############################", CultureInfo.InvariantCulture);
                case IFormattable f:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }

        /// <summary>
        /// The member's attribute of type T (inherited ones included); null when it has none. With
        /// <paramref name="cacheKey"/>, an attribute put in <see cref="cacheConvertValue"/> under
        /// DeclaringTypeName + MemberName + cacheKey (set at run time) is taken first; then one given with
        /// <see cref="RegisterAttribute"/>.
        /// </summary>
        public static T GetCustomAttributeEx<T>(this MemberInfo member, string cacheKey = null) where T : Attribute
        {
            if (member == null)
                return null;
            if (!string.IsNullOrEmpty(cacheKey))
            {
                var key = member.DeclaringType != null ? member.DeclaringType.Name + member.Name + cacheKey : member.Name + cacheKey;
                if (cacheConvertValue.TryGetValue(key, out var cached) && cached is T hit)
                    return hit;
            }
            if (registered.TryGetValue(Tuple.Create(member, typeof(T)), out var given))
                return (T)given;
            return (T)attributes.GetOrAdd(Tuple.Create(member, typeof(T)), k => k.Item1.GetCustomAttribute(k.Item2, true));
        }
    }
}
